/*
 * Builds vmrun command lines and runs them as child processes. The public methods check their
 * inputs, quote and escape the path and value arguments, and pass the command to ExecuteVmRun.
 * ExecuteVmRun chooses the vmrun binary for the current OS, throws VmRunUtilityException when
 * vmrun exits nonzero, and otherwise returns its standard output. Stop and delete quietly do
 * nothing when the machine's file is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Utilities;

namespace Landedex.BuildWorkers.VMware
{
    internal class VmRunUtility
    {
        /// <summary>
        /// The %ProgramFiles% token is replaced with the environment variable's value in
        /// ExecuteVmRun, not by the OS.
        /// </summary>
        private const string VMRUN_WINDOWS = @"%ProgramFiles%\VMware\VMware Workstation\vmrun.exe";
        const string VMRUN_LINUX = "/usr/sbin/vmrun";
        const string VMRUN_MACOS = "/Applications/VMware Fusion.app/Contents/Public/vmrun";

        public static async Task CreateLinkedClone(string imagePath, string snapshotName, string vmPath, string vmName, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(imagePath))
            {
                throw new ArgumentNullException("imagePath");
            }

            if (string.IsNullOrEmpty(snapshotName))
            {
                throw new ArgumentNullException("snapshotName");
            }

            if (string.IsNullOrEmpty(vmPath))
            {
                throw new ArgumentNullException("vmPath");
            }

            if (string.IsNullOrEmpty(vmName))
            {
                throw new ArgumentNullException("vmName");
            }

            // This is checked before vmrun runs, so a missing source machine gives a plain
            // Exception rather than a VmRunUtilityException.
            if (!File.Exists(imagePath))
            {
                throw new Exception("Image file " + imagePath + " does not exist.");
            }

            // Produces, for example, clone "base.vmx" "w1.vmx" linked -snapshot="clean"
            // -cloneName="w1", which makes a linked clone from the named snapshot.
            await ExecuteVmRun(string.Format("clone \"{0}\" \"{1}\" linked -snapshot=\"{2}\" -cloneName=\"{3}\"", EscapeArgument(imagePath), EscapeArgument(vmPath), EscapeArgument(snapshotName), EscapeArgument(vmName)), cancellationToken);
        }

        public static async Task<string> ReadVariable(string vmPath, string variableName, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(vmPath))
            {
                throw new ArgumentNullException("vmPath");
            }

            if (string.IsNullOrEmpty(variableName))
            {
                throw new ArgumentNullException("variableName");
            }

            // Passing false for verbose keeps reads out of the trace log. The variable name is
            // inserted unquoted, and the raw output keeps its trailing newline until the Trim
            // below.
            var result = await ExecuteVmRun("readVariable \"" + EscapeArgument(vmPath) + "\" guestVar " + variableName, cancellationToken, false);
            
            return result.Trim();
        }

        public static Task<string> WriteVariable(string vmPath, string variableName, string variableValue, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(vmPath))
            {
                throw new ArgumentNullException("vmPath");
            }

            if (string.IsNullOrEmpty(variableName))
            {
                throw new ArgumentNullException("variableName");
            }

            // Unlike the name, the value is quoted and escaped, so it may contain spaces.
            return ExecuteVmRun(string.Format("writeVariable \"{0}\" guestVar {1} \"{2}\"", EscapeArgument(vmPath), variableName, EscapeArgument(variableValue)), cancellationToken);
        }

        public static Task StartVm(string vmPath, bool displayUI, CancellationToken cancellationToken)
        {
            // When displayUI is false, " nogui" is appended so the machine starts without a
            // window.
            return ExecuteVmRun(string.Format("start \"{0}\"{1}", EscapeArgument(vmPath), displayUI ? "" : " nogui"), cancellationToken);
        }

        public static async Task StopVm(string vmPath, CancellationToken cancellationToken)
        {
            // A missing file is logged as a warning and then ignored, which makes stopping or
            // deleting a machine that is already gone a harmless no-op.
            if (!File.Exists(vmPath))
            {
                Trace.TraceWarning("VM file does not exist: {0}", vmPath);
                return;
            }

            // The "hard" mode powers the machine off without a guest shutdown.
            await ExecuteVmRun("stop \"" + EscapeArgument(vmPath) + "\" hard", cancellationToken);
        }

        public static async Task DeleteVm(string vmPath, CancellationToken cancellationToken)
        {
            if (!File.Exists(vmPath))
            {
                Trace.TraceWarning("VM file does not exist: {0}", vmPath);
                return;
            }

            await ExecuteVmRun("deleteVM \"" + EscapeArgument(vmPath) + "\"", cancellationToken);
        }

        private static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            // Every quote is escaped, and any backslashes just before it are doubled so they stay
            // literal. For example, a\"b becomes a\\\"b.
            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they don't escape the closing quote the callers
            // add. For example, C:\dir\ becomes C:\dir\\.
            return Regex.Replace(escaped, @"(\\+)$", "$1$1");
        }

        private static async Task<string> ExecuteVmRun(string arguments, CancellationToken cancellationToken, bool verbose = true)
        {
            if (verbose)
                Trace.TraceInformation("vmrun {0}", arguments);

            // The macOS path is the default, used whenever RuntimeInfo reports neither Linux nor
            // Windows.
            var vmRunPath = VMRUN_MACOS;
            if (RuntimeInfo.IsLinux)
                vmRunPath = VMRUN_LINUX;
            else if (RuntimeInfo.IsWindows)
                vmRunPath = VMRUN_WINDOWS.Replace("%ProgramFiles%", System.Environment.GetEnvironmentVariable("ProgramFiles"));

            using (var processResult = await ProcessEx.RunAsync(vmRunPath, arguments))
            {
                // A nonzero exit turns the trimmed standard error into the exception message.
                // Standard output is returned untrimmed.
                if (processResult.ExitCode != 0)
                {
                    throw new VmRunUtilityException(processResult.StandardError.Trim());
                }

                return processResult.StandardOutput;
            }
        }
    }
}
