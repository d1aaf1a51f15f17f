using System;
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Service
{
    /// <summary>
    /// An agent that the host agent started as a process gets its metadata in its environment.
    /// </summary>
    public class ProcessMetadataReader : IMetadataReader
    {
        public const string URL_VARIABLE = "LANDEDEX_URL";
        public const string WORKER_ID_VARIABLE = "LANDEDEX_WORKER_ID";

        public Task<WorkerMetadata> ReadMetadata()
        {
            var metadata = new WorkerMetadata
            {
                LandedexUrl = Environment.GetEnvironmentVariable(URL_VARIABLE),
                WorkerId = Environment.GetEnvironmentVariable(WORKER_ID_VARIABLE)
            };

            if (string.IsNullOrEmpty(metadata.LandedexUrl) || string.IsNullOrEmpty(metadata.WorkerId))
            {
                throw new InvalidOperationException($"Worker metadata variables {URL_VARIABLE} and {WORKER_ID_VARIABLE} are not set.");
            }
            return Task.FromResult(metadata);
        }
    }

    /// <summary>
    /// A container started by the host agent gets the same variables as a process.
    /// </summary>
    public class DockerMetadataReader : ProcessMetadataReader
    {
    }
}
