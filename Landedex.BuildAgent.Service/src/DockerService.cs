/*
 * Starts the Docker service on Linux by running systemctl through the shell service with the
 * script echo off. On Windows it prints the start message and then throws.
 */
using System;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class DockerService : IStackComponent
    {
        private IShellService _shell;
        private IRemoteConsole _console;

        public DockerService(IShellService shell, IRemoteConsole console)
        {
            _shell = shell;            
            _console = console;
        }

        public async Task Enable(string[] args)
        {
            _console.WriteLine("Starting Docker", ConsoleColor.Cyan);

            if(RuntimeInfo.IsWindows)
            {
                throw new NotImplementedException("Docker service is not implemented for Windows yet.");
            }

            // The arguments are ignored. With no language set, the script runs as sh, the
            // non-Windows default.
            await _shell.Run(new BuildScript
            {
                Script = "sudo systemctl start docker"
            }, disableScriptEcho: true);
        }
    }
}
