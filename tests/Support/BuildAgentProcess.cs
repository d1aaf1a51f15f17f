/*
 * Starts the build agent DLL under dotnet as a child process, passing its home folder, mode,
 * server URL and worker id through environment variables, then waits up to two minutes and returns
 * its exit code with stdout and stderr joined. CreateRepository and Commit prepare a local git
 * repository for the agent to build, running each git command synchronously through the private
 * Git helper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Landedex.Tests.Support
{
    /// <summary>
    /// Runs the build agent program (003) as the host agent's Process cloud does, with a home
    /// folder of its own so its build folders and settings stay in the test's temp folder.
    /// </summary>
    public static class BuildAgentProcess
    {
        /// <summary>
        /// Four levels up from the test output folder, then down into the service project's bin,
        /// reusing the test build's configuration folder name: for a base of
        /// tests/bin/Debug/net10.0/, trimming the slash and taking the parent's name yields Debug,
        /// so the path ends in bin/Debug/net10.0.
        /// </summary>
        public static string AgentPath => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..",
            "Landedex.BuildAgent.Service", "bin", Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))), "net10.0", "Landedex.BuildAgent.Service.dll"));

        public static async Task<(int ExitCode, string Output)> Run(string serverUrl, string workerId, string home, string mode = "Process", IDictionary<string, string> environment = null)
        {
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(AgentPath);
            startInfo.Environment["HOME"] = home;
            startInfo.Environment["LANDEDEX_BUILD_AGENT_MODE"] = mode;
            startInfo.Environment["LANDEDEX_URL"] = serverUrl;
            startInfo.Environment["LANDEDEX_WORKER_ID"] = workerId;
            // Extra entries are applied after the fixed four, so they can override any of them; a
            // null dictionary adds nothing.
            foreach (var variable in environment ?? new Dictionary<string, string>())
            {
                startInfo.Environment[variable.Key] = variable.Value;
            }

            using var process = Process.Start(startInfo);
            // Both streams are read before waiting, so the child cannot stall on a full pipe while
            // the test waits for it to exit.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // 120000 ms is two minutes; on timeout the whole process tree is killed and the stdout
            // read so far goes into the exception.
            if (!process.WaitForExit(120000))
            {
                process.Kill(true);
                throw new TimeoutException("Build agent did not finish: " + await output);
            }
            // Stdout comes first, then stderr, with no separator between them.
            return (process.ExitCode, await output + await error);
        }

        /// <summary>
        /// A git repository with one commit on main, tagged v1, and a second commit after it.
        /// </summary>
        public static string CreateRepository(string folder)
        {
            Directory.CreateDirectory(folder);
            Git(folder, "init -q -b main");
            File.WriteAllText(Path.Combine(folder, "readme.txt"), "first");
            Git(folder, "add .");
            // The identity is passed with -c on each commit, so no git user configuration is
            // needed on the machine.
            Git(folder, "-c user.email=t@t -c user.name=t commit -qm first");
            Git(folder, "tag v1");
            File.WriteAllText(Path.Combine(folder, "readme.txt"), "second");
            // The -a flag commits the changed readme, leaving tag v1 one commit behind main.
            Git(folder, "-c user.email=t@t -c user.name=t commit -qam second");
            return folder;
        }

        public static void Commit(string folder)
        {
            // Stages every file in the folder, so anything the test wrote there goes into the
            // commit.
            Git(folder, "add .");
            Git(folder, "-c user.email=t@t -c user.name=t commit -qm change");
        }

        private static void Git(string folder, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo("git", arguments) { WorkingDirectory = folder });
            process.WaitForExit();
        }
    }
}
