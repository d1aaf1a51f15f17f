/*
 * Builds prlctl command lines for cloning, starting, stopping and deleting Parallels virtual
 * machines and for running commands inside them. Every operation ends in ExecutePrlctl, which
 * launches /usr/local/bin/prlctl and throws PrlctlUtilityException when the exit code is non-zero.
 * Clones taken from the same source machine are serialized through per-name semaphores held in a
 * shared static dictionary.
 */
using Landedex.Utilities;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.BuildWorkers.Parallels
{
    class PrlctlUtility
    {
        /// <summary>
        /// Keys are "prlctl-clone-" plus the source name. Nothing in this class removes entries, so
        /// each distinct source keeps its semaphore for the life of the process.
        /// </summary>
        private static ConcurrentDictionary<string, SemaphoreSlim> _lockSemaphores = new ConcurrentDictionary<string, SemaphoreSlim>();

        /// <summary>
        /// Creates a linked clone of virtual machine.
        /// </summary>
        /// <param name="vmName">Virtual machine name.</param>
        /// <param name="snapshotName">Optional snapshot ID to clone from.</param>
        /// <param name="newVmName">Name of the new virtual machine.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public static async Task CreateLinkedClone(string vmName, string snapshotName, string newVmName, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(vmName))
                throw new ArgumentNullException(nameof(vmName));

            if (string.IsNullOrEmpty(newVmName))
                throw new ArgumentNullException(nameof(newVmName));

            // ensures we enter critical section one by one
            var semaphoreName = "prlctl-clone-" + vmName;
            var lockSemaphore = _lockSemaphores.GetOrAdd(semaphoreName, key => new SemaphoreSlim(1));

            Trace.TraceInformation("Waiting for PrlCtl to be available for clone...");

            // On timeout the exception is thrown before the try block, so Release is not called
            // for a semaphore that was never acquired.
            if (!await lockSemaphore.WaitAsync(10000))
                throw new InvalidOperationException("Unable to get exclusive access to PrlCtl clone operation in 10 seconds.");

            try
            {
                var argumentsBuilder = new StringBuilder();
                argumentsBuilder.Append("clone");
                argumentsBuilder.AppendFormat(" {0}", QuoteArgument(vmName));

                // The --id option is added only when a snapshot is given; otherwise prlctl
                // receives no snapshot argument.
                if (!string.IsNullOrEmpty(snapshotName))
                {
                    argumentsBuilder.AppendFormat(" --id {0}", QuoteArgument(snapshotName));
                }

                // With source base, snapshot s1 and new name vm1, the arguments are: clone "base"
                // --id "s1" --name "vm1" --linked.
                argumentsBuilder.AppendFormat(" --name {0} --linked", QuoteArgument(newVmName));

                await ExecutePrlctl(argumentsBuilder.ToString(), cancellationToken);
            }
            finally
            {
                lockSemaphore.Release();
            }
        }

        public static Task<string> ExecuteCommand(string vmName, string command, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(vmName))
                throw new ArgumentNullException(nameof(vmName));

            if (string.IsNullOrEmpty(command))
                throw new ArgumentNullException(nameof(command));

            var argumentsBuilder = new StringBuilder();
            // The command is escaped but not wrapped in quotes. Backslashes are doubled before
            // quotes are escaped, so the backslashes added for quotes are not doubled again: say
            // "hi" becomes say \"hi\".
            argumentsBuilder.AppendFormat(@"exec {0} {1}", QuoteArgument(vmName), command.Replace(@"\", @"\\").Replace(@"""", @"\"""));

            return ExecutePrlctl(argumentsBuilder.ToString(), cancellationToken);
        }

        public static Task StartVm(string vmName, CancellationToken cancellationToken)
        {
            return ExecutePrlctl("start " + QuoteArgument(vmName), cancellationToken);
        }

        public static Task StopVm(string vmName, CancellationToken cancellationToken)
        {
            return ExecutePrlctl("stop " + QuoteArgument(vmName) + " --kill", cancellationToken);
        }

        public static Task DeleteVm(string vmName, CancellationToken cancellationToken)
        {
            return ExecutePrlctl("delete " + QuoteArgument(vmName), cancellationToken);
        }

        private static string QuoteArgument(string value)
        {
            // A null value becomes an empty string. Backslashes directly before a quote are
            // doubled and the quote is escaped, so a\"b becomes a\\\"b.
            var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they cannot escape the closing quote: C:\
            // becomes "C:\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        private static async Task<string> ExecutePrlctl(string arguments, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("prlctl {0}", arguments);

            using (var result = await ProcessEx.RunAsync("/usr/local/bin/prlctl", arguments))
            {
                // The trimmed standard error becomes the exception message.
                if (result.ExitCode != 0)
                    throw new PrlctlUtilityException(result.StandardError.Trim());

                // Standard output is returned untrimmed to callers such as ExecuteCommand.
                return result.StandardOutput;
            }
        }
    }
}
