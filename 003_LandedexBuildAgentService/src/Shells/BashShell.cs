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

        protected override ProcessStartInfo CreateStartInfo() => new ProcessStartInfo("bash", "--noprofile --norc");

        protected override string RunCommandFile(string path, string marker) =>
            $"source {Quote(path)} < /dev/null 2>&1; printf '%s %d %s\\n' '{marker}' $? \"$PWD\"";

        protected override string SetVariable(string name, string value) => $"export {name}={Quote(value)}";

        protected override string RemoveVariable(string name) => $"unset {name}";

        protected override string ChangeDirectory(string path) => $"cd {Quote(path)}";
    }
}
