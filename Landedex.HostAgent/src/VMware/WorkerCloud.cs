using Microsoft.Extensions.Logging;

namespace Landedex.HostAgent.VMware
{
    /// <summary>
    /// VMware VMs, each a linked clone of an image's snapshot (vmrun, 004). An image path is
    /// "template/snapshot": the template's .vmx is ImagesDirectory/template/template.vmx. Each
    /// worker's VM lives in WorkersDirectory/name.
    /// </summary>
    public class WorkerCloud : WorkerCloudBase<VMwareCloudSettings, Worker>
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

    public class VMwareCloudSettings : CloudSettings
    {
        public string ImagesDirectory { get; set; }

        public string WorkersDirectory { get; set; }

        public bool DisplayUI { get; set; }
    }
}
