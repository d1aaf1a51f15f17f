/*
 * Starts the MySQL service on Linux by running systemctl start mysql through the shell service
 * with the script echo off. Arguments are ignored, and on Windows it throws after printing the
 * start message.
 */
using System;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class MySqlService : IStackComponent
    {
        private IShellService _shell;
        private IRemoteConsole _console;

        public MySqlService(IShellService shell, IRemoteConsole console)
        {                        
            _shell = shell;            
            _console = console;
        }

        public async Task Enable(string[] args)
        {
            _console.WriteLine("Starting MySQL", ConsoleColor.Cyan);

            if(RuntimeInfo.IsWindows)
            {
                throw new NotImplementedException("MySQL service is not implemented for Windows yet.");
            }

            await _shell.Run(new BuildScript
            {
                Script = "sudo systemctl start mysql"
            }, disableScriptEcho: true);
        }
    }
}
