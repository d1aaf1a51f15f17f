using Microsoft.Extensions.Logging;

namespace Landedex.HostAgent.Docker
{
    /// <summary>
    /// Workers that run each job's build agent in a container of the job's image (or the
    /// default image), with the build agent's folder of this host mounted into it.
    /// </summary>
    public class WorkerCloud : WorkerCloudBase<DockerCloudSettings, Worker>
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

    /// <summary>
    /// AgentPath is the build agent's folder on this host, mounted at AgentContainerPath; Command
    /// starts the agent in the container.
    /// </summary>
    public class DockerCloudSettings : CloudSettings
    {
        public string AgentPath { get; set; }

        public string AgentContainerPath { get; set; } = "/opt/landedex-build-agent";

        public string Command { get; set; } = "dotnet /opt/landedex-build-agent/Landedex.BuildAgent.Service.dll";
    }
}
