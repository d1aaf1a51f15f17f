using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Landedex.BuildWorkers.VMware;
using Landedex.HostAgent.Data;
using Landedex.Utilities;
using Microsoft.Extensions.Logging;

namespace Landedex.HostAgent.VMware
{
    /// <summary>
    /// Makes a VM for each job: clones it from the job's image (or the default one), starts it,
    /// waits until its build agent has set "workerstarted", then hands it the server URL and the
    /// job's worker id. The VM is stopped and deleted when the job is over.
    /// </summary>
    public class Worker : AgentWorkerBase<VMwareWorkerMetadata>
    {
        private readonly WorkerCloud cloud;

        public Worker(WorkerCloud cloud, string workerName, ILogger<WorkerCloud> logger) : base(cloud, workerName, logger)
        {
            this.cloud = cloud;
        }

        protected override async Task StartAgent(HostAgentJobRequest job)
        {
            var settings = cloud.Settings;
            var imageName = string.IsNullOrEmpty(job.ImageName) ? null : job.ImageName;
            Metadata.ImagePath = (imageName == null ? null : cloud.GetImagePath(imageName)) ?? cloud.GetDefaultImagePath();
            Metadata.ImageOsType = (imageName == null ? null : cloud.GetImageOsType(imageName)) ?? cloud.GetDefaultImageOsType();
            Metadata.CustomImage = imageName != null;
            Metadata.ImageDirectory = settings.ImagesDirectory;
            Metadata.DisplayUI = settings.DisplayUI;
            Metadata.WorkerPath = Path.Combine(settings.WorkersDirectory ?? Path.Combine(EnvironmentUtility.GetApplicationDirectory(), "workers"), Name, Name + ".vmx");
            SaveMetadata();

            // "template/snapshot" is split at the first separator, as the Parallels worker does.
            var template = Metadata.ImagePath.Replace('\\', '/');
            var snapshotIndex = template.IndexOf('/');
            var snapshotName = snapshotIndex == -1 ? null : template.Substring(snapshotIndex + 1);
            template = snapshotIndex == -1 ? template : template.Substring(0, snapshotIndex);
            var templatePath = Path.Combine(settings.ImagesDirectory ?? "", template, template + ".vmx");

            LogInfo("Creating virtual machine {0} from {1}, snapshot {2}", Metadata.WorkerPath, templatePath, snapshotName);
            await ActionHelpers.RetryActionAsync(() => VMwareWorker.CreateVirtualMachine(templatePath, snapshotName, Metadata.WorkerPath, Name, _cancellationToken), 3, 3000);
            await VMwareWorker.StartVirtualMachine(Metadata.WorkerPath, Metadata.DisplayUI, _cancellationToken);

            var expiryTime = DateTime.Now.AddSeconds(cloud.GetJobStartTimeout());
            while (!await VMwareWorker.IsVirtualMachineStarted(Metadata.WorkerPath, _cancellationToken))
            {
                if (DateTime.Now >= expiryTime)
                {
                    throw new TimeoutException($"Virtual machine has not started in {cloud.GetJobStartTimeout()} seconds.");
                }
                await Task.Delay(TimeSpan.FromSeconds(1), _cancellationToken);
            }

            LogInfo("Sending build job details to virtual machine through guest variables.");
            await VMwareWorker.SendJobToVirtualMachine(Metadata.WorkerPath, AppSettings.LandeDexUrl, job.WorkerId, _cancellationToken);
        }

        /// <summary>
        /// The VM is not watched: the job's end comes from the server or its timeout.
        /// </summary>
        protected override Task<bool> IsAgentRunning()
        {
            return Task.FromResult(!string.IsNullOrEmpty(Metadata.WorkerPath));
        }

        protected override async Task StopAgent()
        {
            if (string.IsNullOrEmpty(Metadata.WorkerPath))
            {
                return;
            }

            try
            {
                await ActionHelpers.RetryActionAsync(() => VMwareWorker.StopVirtualMachine(Metadata.WorkerPath, CancellationToken.None), 3, 3000);
            }
            catch (Exception ex)
            {
                // The delete that follows may still succeed.
                LogError("Error stopping VM: {0}", ex.Message);
            }

            await ActionHelpers.RetryActionAsync(() => VMwareWorker.DeleteVirtualMachine(Metadata.WorkerPath, CancellationToken.None), 3, 3000);
            Metadata.WorkerPath = null;
            Metadata.CustomImage = false;
            SaveMetadata();
        }
    }
}
