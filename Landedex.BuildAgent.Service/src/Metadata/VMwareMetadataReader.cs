using System;
using System.Threading.Tasks;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    /// <summary>
    /// A VMware VM's host talks to the agent through guest variables: the agent sets
    /// "workerstarted" to "true", then waits for the host to set "landedexUrl" and "workerId".
    /// They are read and written through the VMware Tools command line (vmtoolsd).
    /// </summary>
    public class VMwareMetadataReader : IMetadataReader
    {
        private static string VmToolsd => RuntimeInfo.IsWindows ? @"C:\Program Files\VMware\VMware Tools\vmtoolsd.exe" : "vmtoolsd";

        public async Task<WorkerMetadata> ReadMetadata()
        {
            await Run("info-set guestinfo.workerstarted true");

            while (true)
            {
                var metadata = new WorkerMetadata
                {
                    LandedexUrl = await Run("info-get guestinfo.landedexUrl"),
                    WorkerId = await Run("info-get guestinfo.workerId")
                };
                if (!string.IsNullOrEmpty(metadata.LandedexUrl) && !string.IsNullOrEmpty(metadata.WorkerId))
                {
                    return metadata;
                }
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// A variable the host has not set yet reads as empty.
        /// </summary>
        private static async Task<string> Run(string command)
        {
            using var results = await ProcessEx.RunAsync(VmToolsd, $"--cmd \"{command}\"");
            return results.ExitCode == 0 ? results.StandardOutput.Trim() : null;
        }
    }
}
