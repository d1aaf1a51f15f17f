/*
 * Passes a deployment provider's Write and WriteLine calls, with their optional color, straight to
 * the remote console it was given, adding no buffering or formatting of its own.
 */
using System;
using Landedex.Deploy;

namespace Landedex.BuildAgent.Service
{
    /// <summary>
    /// A deployment provider's output, written to the job's console.
    /// </summary>
    public class DeploymentConsole : IDeploymentConsole
    {
        private readonly IRemoteConsole _console;

        public DeploymentConsole(IRemoteConsole console)
        {
            _console = console;
        }

        public void Write(string value, ConsoleColor? color = null) => _console.Write(value, color);

        public void WriteLine(string value, ConsoleColor? color = null) => _console.WriteLine(value, color);
    }
}
