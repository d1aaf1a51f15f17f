using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Shells
{
    /// <summary>
    /// One shell process kept for the whole job, so variables, the current folder and anything a
    /// script loads carry from one command to the next. The process starts with the first
    /// command. Before each command the job's variables that changed since the last one are set
    /// in the session and the context's folder is entered when it was changed from outside; after
    /// it the session's folder is written back. Each command runs from a file, then the shell
    /// prints a marker line with the command's exit code and its folder. A command that ends the
    /// shell ends the session; the next command starts a new one.
    /// </summary>
    public abstract class ShellSession : IShell
    {
        private static readonly Regex VariableName = new Regex("^[A-Za-z_][A-Za-z0-9_]*$");

        private readonly IShellContext _context;
        private readonly IShellWriter _writer;
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private readonly string _marker = "__LANDEDEX_" + Guid.NewGuid().ToString("N") + "__";
        private Process _process;
        private Dictionary<string, string> _variables;
        private string _directory;

        protected ShellSession(IShellContext context, IShellWriter writer)
        {
            _context = context;
            _writer = writer;
        }

        protected abstract string FileExtension { get; }

        protected abstract ProcessStartInfo CreateStartInfo();

        /// <summary>
        /// A command the session runs once when it starts, or null.
        /// </summary>
        protected virtual string StartCommand(ProcessStartInfo startInfo) => null;

        /// <summary>
        /// The line that runs the command file in the session and then prints the marker, the
        /// exit code and the folder.
        /// </summary>
        protected abstract string RunCommandFile(string path, string marker);

        protected abstract string SetVariable(string name, string value);

        protected abstract string RemoveVariable(string name);

        protected abstract string ChangeDirectory(string path);

        protected static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";

        public async Task Execute(string command, bool hideOutput)
        {
            await _lock.WaitAsync();
            var file = Path.Combine(Path.GetTempPath(), "landedex-" + Guid.NewGuid().ToString("N") + FileExtension);
            try
            {
                if (_process == null || _process.HasExited)
                {
                    StartSession();
                }

                var setup = new List<string>();
                var variables = JobVariables();
                foreach (var variable in variables.Where(v => !_variables.TryGetValue(v.Key, out var old) || old != v.Value))
                {
                    setup.Add(variable.Value == null ? RemoveVariable(variable.Key) : SetVariable(variable.Key, variable.Value));
                }
                foreach (var removed in _variables.Keys.Except(variables.Keys))
                {
                    setup.Add(RemoveVariable(removed));
                }
                _variables = variables;

                if (!string.IsNullOrEmpty(_context.CurrentDirectory) && _context.CurrentDirectory != _directory && Directory.Exists(_context.CurrentDirectory))
                {
                    setup.Add(ChangeDirectory(_context.CurrentDirectory));
                }

                File.WriteAllText(file, string.Join("\n", setup.Append(command)) + "\n");
                await _process.StandardInput.WriteLineAsync(RunCommandFile(file, _marker));
                await _process.StandardInput.FlushAsync();

                int exitCode = await ReadUntilMarker(hideOutput);
                if (exitCode != 0)
                {
                    throw new ExecuteCommandException(exitCode);
                }
            }
            finally
            {
                File.Delete(file);
                _lock.Release();
            }
        }

        private void StartSession()
        {
            var startInfo = CreateStartInfo();
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            if (Directory.Exists(_context.CurrentDirectory))
            {
                startInfo.WorkingDirectory = _context.CurrentDirectory;
            }

            // The session starts with the agent's own environment and the job's variables.
            _variables = JobVariables();
            foreach (var variable in _variables)
            {
                if (variable.Value == null) startInfo.Environment.Remove(variable.Key);
                else startInfo.Environment[variable.Key] = variable.Value;
            }
            _directory = startInfo.WorkingDirectory;

            _process = Process.Start(startInfo);
            var startCommand = StartCommand(startInfo);
            if (startCommand != null)
            {
                _process.StandardInput.WriteLine(startCommand);
            }
            // Errors are written in the same stream as the rest, as they come; a shell that sends
            // a script's errors to its output keeps their order with the output's.
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null && !HideErrors) _writer.Write(e.Data + "\n"); };
            _process.BeginErrorReadLine();
        }

        private bool HideErrors { get; set; }

        /// <summary>
        /// The job's variables that a shell can hold; other names are left out.
        /// </summary>
        private Dictionary<string, string> JobVariables()
        {
            return _context.EnvironmentVariables.Where(v => VariableName.IsMatch(v.Key)).ToDictionary(v => v.Key, v => v.Value);
        }

        private async Task<int> ReadUntilMarker(bool hideOutput)
        {
            HideErrors = hideOutput;
            while (true)
            {
                var line = await _process.StandardOutput.ReadLineAsync();
                if (line == null)
                {
                    // The command ended the shell.
                    await _process.WaitForExitAsync();
                    var exitCode = _process.ExitCode;
                    _process.Dispose();
                    _process = null;
                    throw new ShellExitException(exitCode);
                }

                var markerIndex = line.IndexOf(_marker, StringComparison.Ordinal);
                if (markerIndex == -1)
                {
                    if (!hideOutput) _writer.Write(line + "\n");
                    continue;
                }

                if (markerIndex > 0 && !hideOutput)
                {
                    _writer.Write(line.Substring(0, markerIndex) + "\n");
                }

                // The marker is followed by the exit code and the folder.
                var rest = line.Substring(markerIndex + _marker.Length).Trim();
                var space = rest.IndexOf(' ');
                var exitCodeText = space == -1 ? rest : rest.Substring(0, space);
                _directory = space == -1 ? _directory : rest.Substring(space + 1);
                _context.CurrentDirectory = _directory;
                return int.TryParse(exitCodeText, out int code) ? code : 1;
            }
        }

        public void Stop()
        {
            try
            {
                if (_process != null && !_process.HasExited)
                {
                    _process.Kill(true);
                }
            }
            catch (InvalidOperationException)
            {
            }
            _process = null;
        }
    }
}
