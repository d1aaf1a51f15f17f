/*
 * Starts the PostgreSQL system service as a stack component. Enable writes a start message to the
 * remote console. On non-Windows hosts it then hands one systemctl command to the shell service,
 * with the script echoed. On Windows it throws after the message and before any shell call.
 */
using Landedex.BuildAgent.Models;
using System.Threading.Tasks;
using Landedex.Utilities;
using System;

namespace Landedex.BuildAgent.Service
{
    public class PostgreSqlService : IStackComponent
    {
        private IShellService _shell;
        private IRemoteConsole _console;

        public PostgreSqlService(IShellService shell, IRemoteConsole console)
        {
            _shell = shell;
            _console = console;
        }

        /// <summary>
        /// The args parameter is never read, so any arguments the caller passes are ignored.
        /// </summary>
        public async Task Enable(string[] args)
        {
            _console.WriteLine("Starting PostgreSQL", ConsoleColor.Cyan);

            if (RuntimeInfo.IsWindows)
            {
                throw new NotImplementedException("PostgreSQL service is not implemented for Windows yet.");
            }
            else
            {
                await _shell.Run(new BuildScript()
                {
                    Script = "sudo systemctl start postgresql"
                }, disableScriptEcho: false);
            }
        }
    }
}
