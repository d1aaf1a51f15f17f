using System.Threading;
using System.Threading.Tasks;
using Landedex.Models;
using Landedex.RemoteConsole;

namespace Landedex.HostAgent
{
    /// <summary>
    /// The host agent's link between the server and the workers. A worker waits for the server's
    /// messages about it through the Worker* and JobRequestReceived completion sources, keyed by
    /// its worker id; a message that comes while no wait is registered is kept for the next one.
    /// </summary>
    public interface IAppHost
    {
        Task Start();

        Task Stop();

        TaskCompletionSource<HostAgentJobRequest> JobRequestReceived(string workerId, CancellationToken cancellationToken);

        TaskCompletionSource<bool> WorkerJobStarted(string workerId, CancellationToken cancellationToken);

        /// <summary>
        /// Completes with the snapshot name to export the worker to, or null.
        /// </summary>
        TaskCompletionSource<string> WorkerDecommissioned(string workerId, CancellationToken cancellationToken);

        Task UpdateCloudAvailability(int buildCloudId, int availableWorkers, int busyWorkers);

        Task<string> GetJobStatus(string jobId);

        Task QuotasExceeded(string jobId, HostAgentJobQuotas quotas);

        Task AddJobPerformanceCounters(string jobId, BuildJobPerformanceCounterModel counters);

        Task WriteConsole(string workerId, JobWriteConsoleEventArgs args);
    }
}
