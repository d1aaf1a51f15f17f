/*
 * Reads the worker metadata from registry values under SOFTWARE\LandeDex\BuildAgent. ReadMetadata
 * opens the key once and throws at once if it is missing. It then checks both values every second
 * with no timeout and returns only when landedexUrl and workerId are both present.
 */
using System.Diagnostics;
using Landedex.Services;
using Microsoft.Win32;

namespace Landedex.BuildAgent.Service
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class WindowsRegistryMetadataReader : IMetadataReader
    {
        public const string BUILD_AGENT_SETTINGS_REG_KEY = @"SOFTWARE\LandeDex\BuildAgent";

        private readonly IApplicationSettings _appSettings;

        public WindowsRegistryMetadataReader(IApplicationSettings appSettings)
        {
            this._appSettings = appSettings;
        }

        public async Task<WorkerMetadata> ReadMetadata()
        {
            System.Diagnostics.Trace.TraceInformation("Waiting for host to configure Build Agent settings...");
            using (RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey(BUILD_AGENT_SETTINGS_REG_KEY))
            {
                if (settingsKey == null)
                {
                    throw new InvalidOperationException(@"SOFTWARE\LandeDex\BuildAgent key was not found.");
                }

                while (true)
                {
                    object landedexUrl = settingsKey.GetValue("landedexUrl");
                    object workerId = settingsKey.GetValue("workerId");
                    // Neither value is returned on its own: a half-written pair keeps the loop
                    // waiting. Both are then cast to string.
                    if (landedexUrl != null && workerId != null)
                    {
                        return new WorkerMetadata
                        {
                            LandedexUrl = (string)landedexUrl,
                            WorkerId = (string)workerId
                        };
                    }
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }
        }
    }
}
