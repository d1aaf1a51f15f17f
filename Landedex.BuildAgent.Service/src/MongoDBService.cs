/*
 * Starts the MongoDB service on Linux by running systemctl start mongodb through the shell service
 * with the script echo off. Arguments are ignored, and on Windows it throws after printing the
 * start message.
 */
using System;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class MongoDBService : IStackComponent
    {
        private IShellService _shell;
        private IRemoteConsole _console;

        public MongoDBService(IShellService shell, IRemoteConsole console)
        {
            _shell = shell;
            _console = console;
        }

        public async Task Enable(string[] args)
        {           
            _console.WriteLine("Starting MongoDB", ConsoleColor.Cyan);

            if(RuntimeInfo.IsWindows)
            {
                throw new NotImplementedException("MongoDB service is not implemented for Windows yet.");
            }

            await _shell.Run(new BuildScript
            {
                Script = "sudo systemctl start mongodb"
            }, disableScriptEcho: true);
        }
    }
}
