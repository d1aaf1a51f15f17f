using System.Diagnostics;

namespace Landedex.BuildAgent.Shells
{
    /// <summary>
    /// A PowerShell 7 (pwsh) session for the job's "pwsh" scripts, and for "ps" off Windows.
    /// </summary>
    public class PowerShellCore : PowerShellSession
    {
        public PowerShellCore(IShellContext context, IShellWriter writer) : base(context, writer)
        {
        }

        protected override string Program => "pwsh";
    }

    /// <summary>
    /// Windows PowerShell (powershell.exe) for the job's "ps" and "cmd" scripts on Windows.
    /// </summary>
    public class WindowsPowerShell : PowerShellSession
    {
        public WindowsPowerShell(IShellContext context, IShellWriter writer) : base(context, writer)
        {
        }

        protected override string Program => "powershell.exe";
    }

    /// <summary>
    /// A PowerShell session reading its commands from standard input. Each script runs dot-sourced
    /// as a script block, so its variables and location stay and "exit" ends the session. A
    /// script fails on a terminating error or a non-zero exit code of its last program.
    /// </summary>
    public abstract class PowerShellSession : ShellSession
    {
        protected PowerShellSession(IShellContext context, IShellWriter writer) : base(context, writer)
        {
        }

        protected abstract string Program { get; }

        protected override string FileExtension => ".ps1";

        /// <summary>
        /// A "dumb" terminal keeps PowerShell from writing terminal control sequences into the
        /// output.
        /// </summary>
        protected override ProcessStartInfo CreateStartInfo()
        {
            var startInfo = new ProcessStartInfo(Program, "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -Command -");
            startInfo.Environment["TERM"] = "dumb";
            return startInfo;
        }

        protected override string RunCommandFile(string path, string marker) =>
            "$global:LASTEXITCODE = 0; $__landedexCode = 0; " +
            $"try {{ . ([ScriptBlock]::Create([IO.File]::ReadAllText({PsQuote(path)}))); if ($LASTEXITCODE) {{ $__landedexCode = $LASTEXITCODE }} }} " +
            "catch { [Console]::Error.WriteLine($_.ToString()); $__landedexCode = 1 }; " +
            $"[Console]::Out.WriteLine('{marker} ' + $__landedexCode + ' ' + (Get-Location).Path)";

        protected override string SetVariable(string name, string value) => $"$env:{name} = {PsQuote(value)}";

        protected override string RemoveVariable(string name) => $"Remove-Item -ErrorAction SilentlyContinue env:{name}";

        protected override string ChangeDirectory(string path) => $"Set-Location -LiteralPath {PsQuote(path)}";

        private static string PsQuote(string value) => "'" + value.Replace("'", "''") + "'";
    }
}
