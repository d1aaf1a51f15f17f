/*
 * Builds 7-Zip command lines for adding and extracting and runs both through one helper that finds
 * the executable, waits for it and writes its log. args is placed unquoted, so it may hold several
 * switches.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Landedex.Utilities
{
    /// <summary>
    /// Archives through the 7-Zip command line (7z, 7za or 7zz, whichever is on PATH). Its output
    /// goes to the log file; a non-zero exit code throws.
    /// </summary>
    public static class ZipUtility
    {
        public static Task ZipWith7Zip(string archivePath, string sourcePath, string args, string logFile)
        {
            return Run($"a {args} \"{archivePath}\" \"{sourcePath}\"", logFile);
        }

        public static Task UnzipWith7Zip(string archivePath, string destinationDirectory, string args, string logFile)
        {
            // -o takes the directory with no space after the switch.
            return Run($"x \"{archivePath}\" -o\"{destinationDirectory}\" {args}", logFile);
        }

        private static async Task Run(string arguments, string logFile)
        {
            // Names are tried in this order and the first path found wins; a null path means that
            // name was not found.
            var sevenZip = new[] { "7z", "7za", "7zz", "7z.exe" }.Select(EnvironmentUtility.FindExecutablePath).FirstOrDefault(p => p != null)
                ?? throw new FileNotFoundException("7-Zip (7z, 7za or 7zz) is not on PATH.");

            Directory.CreateDirectory(Path.GetDirectoryName(logFile));
            using var results = await ProcessEx.RunAsync(sevenZip, arguments);
            // The log is overwritten on each run and written before the exit code is checked, so
            // it also exists after a failure.
            File.WriteAllText(logFile, $"{sevenZip} {arguments}{Environment.NewLine}{results.StandardOutput}{results.StandardError}");
            if (results.ExitCode != 0)
            {
                throw new Exception($"7-Zip exited with code {results.ExitCode}: {results.StandardError.Trim()}");
            }
        }
    }
}
