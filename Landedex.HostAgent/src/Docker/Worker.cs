/*
 * Runs a job's build agent in a Docker container. StartAgent chooses the job's image or the
 * cloud's default image, passes the agent mode, the server URL and the worker id as environment
 * variables, and records the image and container id in the worker's metadata. IsAgentRunning
 * reports running for as long as a container id is recorded. StopAgent deletes that container,
 * clears both fields and saves the metadata.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Landedex.HostAgent.Data;
using Microsoft.Extensions.Logging;

namespace Landedex.HostAgent.Docker
{
    /// <summary>
    /// Runs the job's build agent in a container, in Docker mode, and removes the container when
    /// the job is over.
    /// </summary>
    public class Worker : AgentWorkerBase<DockerWorkerMetadata>
    {
        private readonly WorkerCloud cloud;

        public Worker(WorkerCloud cloud, string workerName, ILogger<WorkerCloud> logger) : base(cloud, workerName, logger)
        {
            this.cloud = cloud;
        }

        protected override async Task StartAgent(HostAgentJobRequest job)
        {
            // An empty ImageName, or a name that GetImagePath maps to null, falls back to the
            // default image path.
            var imageName = (string.IsNullOrEmpty(job.ImageName) ? null : cloud.GetImagePath(job.ImageName)) ?? cloud.GetDefaultImagePath();
            var settings = cloud.Settings;
            var environmentVariables = new Dictionary<string, string>
            {
                { "LANDEDEX_BUILD_AGENT_MODE", "Docker" },
                { "LANDEDEX_URL", AppSettings.LandeDexUrl },
                { "LANDEDEX_WORKER_ID", job.WorkerId }
            };

            Metadata.ImageName = imageName;
            // The container id is kept in Metadata, and that id is what both IsAgentRunning and
            // StopAgent work from.
            Metadata.ContainerId = await DockerUtility.StartContainer(imageName, settings.AgentPath, settings.AgentContainerPath, environmentVariables, settings.Command);
            LogInfo("Build agent started in container {0} of image {1}", Metadata.ContainerId, imageName);
        }

        /// <summary>
        /// The container is not watched: the job's end comes from the server or its timeout.
        /// </summary>
        protected override Task<bool> IsAgentRunning()
        {
            return Task.FromResult(!string.IsNullOrEmpty(Metadata.ContainerId));
        }

        protected override async Task StopAgent()
        {
            if (!string.IsNullOrEmpty(Metadata.ContainerId))
            {
                LogInfo("Removing container {0}", Metadata.ContainerId);
                await DockerUtility.DeleteContainer(Metadata.ContainerId);
                // Clearing the id makes IsAgentRunning report false, and it makes a repeated
                // StopAgent call do nothing.
                Metadata.ContainerId = null;
                Metadata.ImageName = null;
                SaveMetadata();
            }
        }
    }
}
