using System;
using System.IO;
using System.Threading.Tasks;
using Landedex.Services;
using Newtonsoft.Json;

namespace Landedex.BuildAgent.Service
{
    /// <summary>
    /// A VM's host writes vm-settings.json ({ "LandedexUrl", "WorkerId" }) into the VM once it
    /// has a job for it; the agent waits for the file to be there and whole. Setting
    /// VmSettingsFile names another file.
    /// </summary>
    public class VmSettingsJsonMetadataReader : IMetadataReader
    {
        public const string DEFAULT_FILE = "/usr/local/opt/landedex-build-agent/vm-settings.json";

        private readonly IApplicationSettings _settings;

        public VmSettingsJsonMetadataReader(IApplicationSettings settings)
        {
            _settings = settings;
        }

        public async Task<WorkerMetadata> ReadMetadata()
        {
            var file = _settings.GetSetting("VmSettingsFile") ?? DEFAULT_FILE;
            Console.WriteLine($"Waiting for {file}");
            while (true)
            {
                try
                {
                    var metadata = JsonConvert.DeserializeObject<WorkerMetadata>(File.ReadAllText(file));
                    if (!string.IsNullOrEmpty(metadata?.LandedexUrl) && !string.IsNullOrEmpty(metadata.WorkerId))
                    {
                        return metadata;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
                {
                    // Not written yet, or written in part.
                }
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }
    }
}
