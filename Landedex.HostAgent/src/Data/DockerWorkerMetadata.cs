/*
 * Docker worker row in the shared Workers table, adding container and image.
 */
namespace Landedex.HostAgent.Data
{
    public class DockerWorkerMetadata : WorkerMetadataBase
    {
        public string ContainerId { get; set; }

        public string ImageName { get; set; }
    }
}
