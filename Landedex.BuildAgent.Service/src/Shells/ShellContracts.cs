using System;
using System.Collections.Generic;

namespace Landedex.BuildAgent.Shells
{
    public interface IShell
    {
        /// <summary>
        /// Ends the shell's session if it has one.
        /// </summary>
        void Stop();
    }

    /// <summary>
    /// The job's variables and current folder, as the shells share them.
    /// </summary>
    public interface IShellContext
    {
        IDictionary<string, string> EnvironmentVariables { get; }

        string CurrentDirectory { get; set; }
    }

    /// <summary>
    /// Where the shells' output goes.
    /// </summary>
    public interface IShellWriter
    {
        void Write(string value);
    }

    /// <summary>
    /// The script ended the shell itself (exit); an exit code of 0 ends the build as a success.
    /// </summary>
    public class ShellExitException : Exception
    {
        public ShellExitException(int exitCode) : base($"Build exited with code {exitCode}")
        {
            ExitCode = exitCode;
        }

        public int ExitCode { get; }
    }

    /// <summary>
    /// A command failed with a non-zero exit code; 253 means it was forcibly stopped.
    /// </summary>
    public class ExecuteCommandException : Exception
    {
        public ExecuteCommandException(int exitCode) : base($"Command exited with code {exitCode}")
        {
            ExitCode = exitCode;
        }

        public int ExitCode { get; }
    }
}
