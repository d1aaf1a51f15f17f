/*
 * Parallels worker row in the shared Workers table.
 */
namespace Landedex.HostAgent.Data
{
    public class ParallelsWorkerMetadata : WorkerMetadataBase
    {
        public bool CreateIdleWorker { get; set; }

        public bool CustomImage { get; set; }

        public string ImageOsType { get; set; }

        /// <summary>
        /// A template name or "template/snapshot".
        /// </summary>
        public string ImagePath { get; set; }

        public bool Preheated { get; set; }
    }
}
