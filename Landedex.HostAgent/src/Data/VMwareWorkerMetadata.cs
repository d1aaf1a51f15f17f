/*
 * VMware worker row, filled by the VMware Worker as each job starts.
 */
namespace Landedex.HostAgent.Data
{
    public class VMwareWorkerMetadata : WorkerMetadataBase
    {
        public bool CreateIdleWorker { get; set; }

        public bool CustomImage { get; set; }

        public bool DisplayUI { get; set; }

        public string ImageDirectory { get; set; }

        public string ImageOsType { get; set; }

        public string ImagePath { get; set; }

        public bool Preheated { get; set; }

        /// <summary>
        /// WorkersDirectory/name/name.vmx; null once the VM is deleted.
        /// </summary>
        public string WorkerPath { get; set; }
    }
}
