/*
 * Switches the build to a Go version with gvm, run as a shell script with the echo off. Windows is
 * not supported and throws after the message is printed.
 */
using System;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class GoStack : IStackComponent
    {
        private IShellService _shell;
        private IRemoteConsole _console;

        public GoStack(IShellService shell, IRemoteConsole console)
        {
            _shell = shell;            
            _console = console;
        }

        public async Task Enable(string[] args)
        {
            if (args == null || args.Length == 0)
                throw new ArgumentException("Specify version for Go stack.");

            // Only the first argument is used, so version 1.20 gives the script gvm use go1.20.
            string version = args[0];

            _console.WriteLine("Enabling Go " + version, ConsoleColor.Cyan);

            if(RuntimeInfo.IsWindows)
            {
                throw new NotImplementedException("Go stack is not implemented for Windows yet.");
            }

            await _shell.Run(new BuildScript
            {
                Script = "gvm use go" + version
            }, disableScriptEcho: true);
        }
    }
}
