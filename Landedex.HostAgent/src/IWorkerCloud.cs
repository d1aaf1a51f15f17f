using System.Collections.Generic;
using System.Threading.Tasks;
using Landedex.Models;

namespace Landedex.HostAgent
{
    public interface IWorkerCloud
    {
        BuildCloudConfigurationModel Configuration { get; }

        IAppHost AppHost { get; }

        /// <summary>
        /// How long a worker may take to start a job, in seconds.
        /// </summary>
        int GetJobStartTimeout();

        List<IWorker> Workers { get; }

        int GetAvailableWorkers();

        int GetBusyWorkers();

        /// <summary>
        /// Reserves the next ready worker and returns its id, or null when none is ready.
        /// </summary>
        Task<string> GetNextAvailableWorker();

        /// <summary>
        /// Starts the cloud with this configuration, or applies a changed one to a started cloud.
        /// </summary>
        void Start(BuildCloudConfigurationModel configuration);

        /// <summary>
        /// Deletes every worker; completes once their stored state is gone.
        /// </summary>
        Task Delete();

        Task DeleteSnapshot(string snapshotName);
    }
}
