using Microsoft.Extensions.Logging;

namespace Landedex.HostAgent.BuildAgentProcess
{
    /// <summary>
    /// Workers that run each job's build agent (003) as a process of this host, in Process mode.
    /// AgentPath names the build agent's program, or its .dll to run with dotnet.
    /// </summary>
    public class WorkerCloud : WorkerCloudBase<ProcessCloudSettings, Worker>
    {
        private readonly ILogger<WorkerCloud> _logger;

        public WorkerCloud(IAppHost appHost, IAppData appData, ILogger<WorkerCloud> logger) : base(appHost, appData)
        {
            _logger = logger;
        }

        protected override Worker CreateWorker(string name)
        {
            return new Worker(this, name, _logger);
        }
    }

    public class ProcessCloudSettings : CloudSettings
    {
        public string AgentPath { get; set; }
    }
}
