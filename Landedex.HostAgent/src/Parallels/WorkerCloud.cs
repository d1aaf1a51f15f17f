/*
 * Creates Parallels workers that share this cloud's logger. Each time the cloud starts, it copies
 * its Preheated flag and its default image's path and OS type into every worker's configuration,
 * and the base class then starts the workers that are new.
 */
using Microsoft.Extensions.Logging;

namespace Landedex.HostAgent.Parallels
{
    /// <summary>
    /// Parallels Desktop VMs cloned from a template (prlctl, 005).
    /// </summary>
    public class WorkerCloud : WorkerCloudBase<CloudSettings, Worker>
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

        protected override void Configure(Worker worker, int index)
        {
            worker.Configuration.Preheated = Settings.Preheated;
            // The default image is the one marked IsDefault, or else the first one listed; with no
            // images configured, both the path and the OS type come out null.
            worker.Configuration.ImagePath = GetDefaultImagePath();
            worker.Configuration.ImageOsType = GetDefaultImageOsType();
        }
    }
}
