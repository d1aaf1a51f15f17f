/*
 * Validates the build context, then builds one chained shell command together with a separate
 * display text that never shows the credentials, and runs it through the shell service. After the
 * clone, UpdateRepositoryCredentials rewrites the origin URL through git directly, so it must come
 * after the .git folder exists. GetUrl supplies both the clone URL and the rewritten remote.
 * Context is fetched from the context service on each use.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    /// <summary>
    /// Clones the job's git repository into the build folder and checks out what the job is for:
    /// the pull request's head, the commit, the tag or the branch, in that order of preference.
    /// A private repository's user name and password go into the remote's URL for the clone, and
    /// come out again before the folder is deleted or kept in an image.
    /// </summary>
    public class RepositoryCloningService : IRepositoryCloningService
    {
        private readonly IBuildContextService _contextService;
        private readonly IShellService _shell;
        private readonly IRemoteConsole _console;

        public RepositoryCloningService(IBuildContextService contextService, IShellService shell, IRemoteConsole console)
        {
            _contextService = contextService;
            _shell = shell;
            _console = console;
        }

        /// <summary>
        /// No cached copy: every access asks the service again, so the values reflect the context
        /// at that moment.
        /// </summary>
        private BuildContext Context => _contextService.GetBuildContext();

        public async Task CloneRepository(BuildAgentConfiguration agentConfig)
        {
            // A null or empty SCM is treated as git; only another named type is rejected.
            if (!string.IsNullOrEmpty(Context.RepositoryScm) && !Context.RepositoryScm.Equals("git", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException($"Repository type '{Context.RepositoryScm}' is not supported.");
            }
            if (string.IsNullOrEmpty(Context.RepositoryUrl))
            {
                throw new ArgumentException("The job names no repository to clone.");
            }

            // Falls back to the bare URL, which holds no credentials.
            _console.WriteLine($"Cloning {Context.RepositoryName ?? Context.RepositoryUrl} into {Context.BuildFolder}", ConsoleColor.Cyan);

            var script = new StringBuilder();
            var display = new StringBuilder();
            // Steps are joined with " && ", so a failed step stops the rest. For example, two
            // steps a and b give the script "a && b" and the display "a", then "b".
            void Command(string line, string shown = null)
            {
                script.Append(script.Length == 0 ? line : " && " + line);
                display.AppendLine(shown ?? line);
            }

            // The real clone URL carries the credentials, but the echoed line shows the plain
            // repository URL.
            Command($"git clone -q {Quote(GetUrl(true))} {Quote(Context.BuildFolder)}", $"git clone -q {Quote(Context.RepositoryUrl)} {Quote(Context.BuildFolder)}");
            Command($"cd {Quote(Context.BuildFolder)}");
            if (!string.IsNullOrEmpty(Context.PullRequestId))
            {
                // Fetches the pull request head into origin/pr/<id>. The checkout uses the head
                // commit id when known, otherwise that ref: id 42 gives "origin/pr/42".
                Command($"git fetch -q origin +refs/pull/{Context.PullRequestId}/head:refs/remotes/origin/pr/{Context.PullRequestId}");
                Command($"git checkout -qf {Quote(Context.PullRequestHeadCommitId ?? "origin/pr/" + Context.PullRequestId)}");
            }
            else if (!string.IsNullOrEmpty(Context.RepositoryCommitId))
            {
                // With a branch name, -B creates or resets the local branch at the commit. Without
                // one, the commit is checked out detached.
                Command(string.IsNullOrEmpty(Context.RepositoryBranch)
                    ? $"git checkout -qf {Quote(Context.RepositoryCommitId)}"
                    : $"git checkout -qf -B {Quote(Context.RepositoryBranch)} {Quote(Context.RepositoryCommitId)}");
            }
            else if (!string.IsNullOrEmpty(Context.RepositoryTag))
            {
                // The full refs/tags/ name keeps a branch with the same name from being chosen
                // instead.
                Command($"git checkout -qf {Quote("refs/tags/" + Context.RepositoryTag)}");
            }
            else if (!string.IsNullOrEmpty(Context.RepositoryBranch))
            {
                Command($"git checkout -qf {Quote(Context.RepositoryBranch)}");
            }

            // TrimEnd drops the last newline of the display. Language is left null, so the
            // platform's default shell runs it.
            await _shell.Run(new BuildScript { Script = script.ToString(), DisplayScript = display.ToString().TrimEnd() });

            // The stored remote keeps the credentials only while the job needs them.
            UpdateRepositoryCredentials(agentConfig, true);
        }

        /// <summary>
        /// Passing true puts the credentials into origin and passing false puts back the plain URL.
        /// Both calls do nothing without a password or a .git folder.
        /// </summary>
        public void UpdateRepositoryCredentials(BuildAgentConfiguration agentConfig, bool addOrUpdate)
        {
            if (string.IsNullOrEmpty(Context.RepositoryPassword) || !Directory.Exists(Path.Combine(Context.BuildFolder ?? "", ".git")))
            {
                return;
            }

            // ArgumentList passes the URL as one argument, so characters in the password need no
            // shell quoting.
            var startInfo = new ProcessStartInfo("git") { WorkingDirectory = Context.BuildFolder };
            startInfo.ArgumentList.Add("remote");
            startInfo.ArgumentList.Add("set-url");
            startInfo.ArgumentList.Add("origin");
            startInfo.ArgumentList.Add(GetUrl(addOrUpdate));
            // Blocks until git ends. A non-zero exit is only traced, not thrown.
            using var results = ProcessEx.RunAsync(startInfo).GetAwaiter().GetResult();
            if (results.ExitCode != 0)
            {
                Trace.TraceError("Error updating repository credentials: {0}", results.StandardError);
            }
        }

        private string GetUrl(bool withCredentials)
        {
            // Returns the plain URL when credentials are not wanted, when there is no password,
            // when the URL does not parse as absolute, or when it is a file URL.
            if (!withCredentials || string.IsNullOrEmpty(Context.RepositoryPassword) || !Uri.TryCreate(Context.RepositoryUrl, UriKind.Absolute, out var uri) || uri.IsFile)
            {
                return Context.RepositoryUrl;
            }

            // User name defaults to "git". Both parts are escaped, so a password such as "p@ss"
            // goes in as "p%40ss".
            return new UriBuilder(uri) { UserName = Uri.EscapeDataString(Context.RepositoryUsername ?? "git"), Password = Uri.EscapeDataString(Context.RepositoryPassword) }.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Wraps the value in double quotes and turns each embedded double quote into \" — a"b
        /// becomes "a\"b".
        /// </summary>
        private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
    }
}
