/*
 * Installs a Node version with nvm install, run through the shell service with the echo off. A
 * version argument is required, and Windows throws after the message is printed.
 */
using System;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class NodeStack : IStackComponent
    {
        private IShellService _shell;
        private IRemoteConsole _console;

        public NodeStack(IShellService shell, IRemoteConsole console)
        {
            _shell = shell;            
            _console = console;
        }

        public async Task Enable(string[] args)
        {
            if (args == null || args.Length == 0)
                throw new ArgumentException("Specify version for Node stack.");

            // Only the first argument is used, so version 18 gives nvm install 18; any further
            // arguments are ignored.
            string version = args[0];

            _console.WriteLine("Enabling Node " + version, ConsoleColor.Cyan);

            if(RuntimeInfo.IsWindows)
            {
                throw new NotImplementedException("Node stack is not implemented for Windows yet.");
            }

            await _shell.Run(new BuildScript
            {
                Script = "nvm install " + version
            }, disableScriptEcho: true);
        }
    }
}
