using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Utilities
{
    public static class ProcessEx
    {
        public static Task<ProcessResults> RunAsync(string fileName, string arguments, CancellationToken cancellationToken = default)
        {
            return RunAsync(new ProcessStartInfo(fileName, arguments ?? ""), cancellationToken);
        }

        /// <summary>
        /// Runs the process to its end and collects both output streams. The caller's start info
        /// is made to redirect them, so callers only set the file, arguments and folder. A missing
        /// program throws from Start; cancelling kills the whole process tree.
        /// </summary>
        public static async Task<ProcessResults> RunAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken = default)
        {
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            var output = new StringBuilder();
            var error = new StringBuilder();

            using var process = new Process { StartInfo = startInfo };
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (error) error.AppendLine(e.Data); };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            try
            {
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
                try { process.Kill(true); } catch { }
                throw;
            }

            // The parameterless wait returns only after both redirected streams reached their end.
            process.WaitForExit();

            return new ProcessResults
            {
                ExitCode = process.ExitCode,
                StandardOutput = output.ToString(),
                StandardError = error.ToString()
            };
        }
    }
}
