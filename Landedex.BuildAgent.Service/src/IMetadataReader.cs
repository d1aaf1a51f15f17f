/*
 * Reads WorkerMetadata asynchronously; AgentModule registers one implementation per BuildAgentMode
 * key.
 */
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Service
{
    public interface IMetadataReader
    {
        Task<WorkerMetadata> ReadMetadata();
    }
}
