using Landedex.Utilities;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.BuildWorkers.Parallels
{
    /// <summary>
    /// Static wrapper over PrlctlUtility. Every call runs the hypervisor's command-line tool and,
    /// on a non-zero exit, fails with PrlctlUtilityException carrying its trimmed error output.
    /// </summary>
    public class ParallelsWorker
    {
        /// <summary>
        /// Create virtual machine from specified template.
        /// </summary>
        /// <param name="vmName">Virtual machine or template name.</param>
        /// <param name="snapshotName">Optional snapshot ID to clone from.</param>
        /// <param name="newVmName">Name of the new virtual machine.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public static Task CreateVirtualMachine(string vmName, string snapshotName, string newVmName, CancellationToken cancellationToken)
        {
            return PrlctlUtility.CreateLinkedClone(vmName, snapshotName, newVmName, cancellationToken);
        }

        /// <summary>
        /// Start virtual machine or template.
        /// </summary>
        /// <param name="vmName">Virtual machine name.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public static Task StartVirtualMachine(string vmName, CancellationToken cancellationToken)
        {
            return PrlctlUtility.StartVm(vmName, cancellationToken);
        }

        /// <summary>
        /// Stop virtual machine or template.
        /// </summary>
        /// <param name="vmName">Virtual machine name.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public static Task StopVirtualMachine(string vmName, CancellationToken cancellationToken)
        {
            return PrlctlUtility.StopVm(vmName, cancellationToken);
        }

        /// <summary>
        /// Check if virtual machine or template started.
        /// </summary>
        /// <param name="vmName">Virtual machine name.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>True is virtual machine is started, false - otherwise.</returns>
        public static async Task<bool> IsVirtualMachineStarted(string vmName, CancellationToken cancellationToken)
        {
            // Readiness is judged by whether a command runs inside the guest, not by the machine's
            // power state. A machine that is booting but cannot yet run commands counts as not
            // started.
            try
            {
                await PrlctlUtility.ExecuteCommand(vmName, "whoami", cancellationToken);
                return true;
            }
            catch
            {
                // Any failure means "not started", including argument errors and a cancelled
                // token.
                return false;
            }
        }

        /// <summary>
        /// Sends job to the virtual machine.
        /// </summary>
        /// <param name="vmName">Virtual machine name.</param>
        /// <param name="landedexUrl">LandeDex server URL.</param>
        /// <param name="workerId">Build worker ID.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public static Task SendJobToVirtualMachine(string vmName, string landedexUrl, string workerId, CancellationToken cancellationToken)
        {
            // The JSON sits inside a single-quoted shell string, so only single quotes need
            // escaping here. A double quote or backslash in either value is written into the JSON
            // unescaped. Example: a URL with a single quote followed by x becomes the quote
            // sequence '"'"' followed by x. Null values become empty strings.
            var vmSettingsCommand = $"echo '{{ \"LandedexUrl\": \"{EscapeForSingleQuotes(landedexUrl)}\", \"WorkerId\": \"{EscapeForSingleQuotes(workerId)}\" }}' > /usr/local/opt/landedex-build-agent/vm-settings.json";

            // ExecuteCommand escapes backslashes and double quotes once more for the prlctl
            // argument line.
            return PrlctlUtility.ExecuteCommand(vmName, vmSettingsCommand, cancellationToken);
        }

        /// <summary>
        /// Deletes virtual machine.
        /// </summary>
        /// <param name="vmName">Virtual machine name.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public static Task DeleteVirtualMachine(string vmName, CancellationToken cancellationToken)
        {
            return PrlctlUtility.DeleteVm(vmName, cancellationToken);
        }

        /// <summary>
        /// Used only on values embedded inside single quotes.
        /// </summary>
        private static string EscapeForSingleQuotes(string value)
        {
            // close the single-quoted shell string, emit a double-quoted quote, and reopen it
            return (value ?? string.Empty).Replace("'", "'\"'\"'");
        }
    }
}
