/*
 * Returns WorkerMetadata asynchronously; AgentModule registers it as a single shared instance.
 */
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Service
{
    public interface IMetadataService
    {
        Task<WorkerMetadata> GetWorkerMetadata();
    }
}
