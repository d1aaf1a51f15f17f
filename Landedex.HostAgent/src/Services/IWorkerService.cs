using System.Collections.Generic;
using Landedex.HostAgent.Data;

namespace Landedex.HostAgent.Services
{
    public interface IWorkerService
    {
        /// <summary>
        /// Every worker of every cloud, by name.
        /// </summary>
        IList<WorkerMetadataBase> GetWorkers();
    }
}
