/*
 * Declares an asynchronous clone call and a credentials update, both driven by the agent
 * configuration; the second also takes an addOrUpdate flag.
 */
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;

namespace Landedex.BuildAgent.Service
{
    public interface IRepositoryCloningService
    {
        Task CloneRepository(BuildAgentConfiguration agentConfig);

        void UpdateRepositoryCredentials(BuildAgentConfiguration agentConfig, bool addOrUpdate);
    }
}
