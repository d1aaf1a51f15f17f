/*
 * Process worker row in the shared Workers table, adding just ProcessId.
 */
namespace Landedex.HostAgent.Data
{
    public class ProcessWorkerMetadata : WorkerMetadataBase
    {
        public int ProcessId { get; set; }
    }
}
