using System.Diagnostics;

namespace Landedex.BuildAgent.Shells
{
    /// <summary>
    /// A bash session for the job's "sh" scripts. Each script is sourced, so its exports, "cd"
    /// and functions stay, and its exit code is that of its last command. Its errors go to the
    /// output stream, so the two keep their order.
    /// </summary>
    public class BashShell : ShellSession
    {
        public BashShell(IShellContext context, IShellWriter writer) : base(context, writer)
        {
        }

        protected override string FileExtension => ".sh";

        /// <summary>
        /// A login shell, so what the worker's profile sets up, version managers among it, is
        /// found as on a build image.
        /// </summary>
        protected override ProcessStartInfo CreateStartInfo() => new ProcessStartInfo("bash", "--login");

        /// <summary>
        /// The profile may set PATH anew, so the session's own PATH goes back in front of it.
        /// </summary>
        protected override string StartCommand(ProcessStartInfo startInfo) =>
            startInfo.Environment.TryGetValue("PATH", out var path) ? $"export PATH={Quote(path)}:\"$PATH\"" : null;

        protected override string RunCommandFile(string path, string marker) =>
            $"source {Quote(path)} < /dev/null 2>&1; printf '%s %d %s\\n' '{marker}' $? \"$PWD\"";

        protected override string SetVariable(string name, string value) => $"export {name}={Quote(value)}";

        protected override string RemoveVariable(string name) => $"unset {name}";

        protected override string ChangeDirectory(string path) => $"cd {Quote(path)}";
    }
}
