using System.Threading.Tasks;

namespace Landedex.HostAgent.Services
{
    public interface IHostAgentHubClientFactory
    {
        /// <summary>
        /// The hub client that fits the server's version; the same one on every call.
        /// </summary>
        Task<IHostAgentHubClient> GetClient();
    }
}
