/*
 * Creates and configures Hyper-V worker VMs and deletes snapshot folders. CreateWorker builds a
 * Worker tied to this cloud and its logger, and Configure copies the Hyper-V VM, image and
 * networking settings into that worker's configuration. The index passed to Configure picks the
 * worker's static IP address. DeleteSnapshot removes a named folder under the images directory.
 */
using System.IO;
using System.Threading.Tasks;
using Landedex.Utilities;
using Microsoft.Extensions.Logging;

namespace Landedex.HostAgent.HyperV
{
    /// <summary>
    /// Hyper-V VMs made from VHD images (001's HyperVUtility; simulated where SimulationMode is
    /// set).
    /// </summary>
    public class WorkerCloud : WorkerCloudBase<HyperVCloudSettings, Worker>
    {
        private readonly ILogger<WorkerCloud> _logger;

        public WorkerCloud(IAppHost appHost, IAppData appData, ILogger<WorkerCloud> logger) : base(appHost, appData)
        {
            _logger = logger;
        }

        public HyperVSettings HyperVSettings => Settings.HyperV;

        protected override Worker CreateWorker(string name)
        {
            // Each worker gets a back-reference to this cloud and shares the cloud's logger.
            return new Worker(this, name, _logger);
        }

        protected override void Configure(Worker worker, int index)
        {
            var vm = HyperVSettings.VmConfiguration;
            var networking = HyperVSettings.Networking;
            var configuration = worker.Configuration;

            configuration.Preheated = Settings.Preheated;
            configuration.ImagePath = GetDefaultImagePath();
            configuration.ImageOsType = GetDefaultImageOsType();
            configuration.ImageDirectory = HyperVSettings.Images.Directory;
            // Without a configured WorkersDirectory, workers go under a "workers" folder beside
            // the application, each in a subfolder named after the worker, such as workers/w1.
            configuration.WorkerDirectory = Path.Combine(vm.WorkersDirectory ?? Path.Combine(EnvironmentUtility.GetApplicationDirectory(), "workers"), worker.Name);
            configuration.Generation = vm.Generation;
            configuration.CpuCount = vm.CpuCores;
            configuration.RamMB = vm.RamMB;
            // An unset maximum RAM is stored as 0.
            configuration.MaxRamMB = vm.MaxRamMB ?? 0;
            configuration.MaxIOPS = vm.MaxIOPS;
            configuration.NestedVirtualizationEnabled = vm.NestedVirtualizationEnabled;
            configuration.VmqEnabled = vm.VmqEnabled;
            configuration.NetworkSwitchName = networking.SwitchName;
            configuration.NetworkVlan = networking.Vlan;
            configuration.MacAddressSpoofingEnabled = networking.MacAddressSpoofingEnabled;
            configuration.DisableNetbios = networking.DisableNetbios;
            // An index past the end of the address list leaves IpAddress null; with two addresses,
            // index 2 gets none.
            configuration.IpAddress = index < networking.IpAddresses.Count ? networking.IpAddresses[index] : null;
            configuration.SubnetMask = networking.SubnetMask;
            configuration.DefaultGateway = networking.DefaultGateway;
            configuration.DnsServerPrimary = networking.DnsServerPrimary;
            configuration.DnsServerSecondary = networking.DnsServerSecondary;
        }

        /// <summary>
        /// Snapshots are VM exports in the images folder, one folder each.
        /// </summary>
        public override Task DeleteSnapshot(string snapshotName)
        {
            // The empty-string fallback only keeps Path.Combine from receiving null.
            var snapshotPath = Path.Combine(HyperVSettings.Images.Directory ?? "", snapshotName);
            // An unset or empty images directory skips deletion, so a bare snapshot name is never
            // resolved against the current directory.
            if (!string.IsNullOrEmpty(HyperVSettings.Images.Directory) && Directory.Exists(snapshotPath))
            {
                _logger.LogInformation("Deleting snapshot '{0}'", snapshotPath);
                FileSystemUtility.DeleteDirectoryReliable(snapshotPath);
            }
            // The work is synchronous, so a finished task is returned.
            return Task.CompletedTask;
        }
    }
}
