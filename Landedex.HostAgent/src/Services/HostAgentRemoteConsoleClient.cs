using System.Threading.Tasks;
using Landedex.Contracts;
using Landedex.HostAgent.Data;
using Landedex.RemoteConsole;

namespace Landedex.HostAgent.Services
{
    /// <summary>
    /// RemoteConsoleClient class implements IRemoteConsoleClient interface
    /// and forwards console output of a worker to the app host
    /// </summary>
    public class HostAgentRemoteConsoleClient : IRemoteConsoleClient
    {
        private string _workerId;
        private IAppHost _appHost;

        /// <summary>
        /// Remote console client
        /// </summary>
        /// <param name="workerId">Worker relative to this console session.</param>
        /// <param name="appHost">AppHost to write console output to</param>
        public HostAgentRemoteConsoleClient(string workerId, IAppHost appHost)
        {
            _workerId = workerId;
            _appHost = appHost;
        }

        /// <summary>
        /// Writes console output for the worker through the app host
        /// </summary>
        public Task ConsoleWrite(string jobId, JobWriteConsoleEventArgs args)
        {
            // jobId is ignored; output is routed by the worker id fixed at construction.
            return _appHost.WriteConsole(_workerId, args);
        }
    }
}
