/*
 * Starts SQL Server 2017 on either platform through the shell service with the echo off. On
 * Windows it starts the MSSQL$SQL2017 service from PowerShell, and elsewhere it runs systemctl
 * start mssql-server. Arguments are ignored.
 */
using System;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class MsSqlService2017 : IStackComponent
    {
        private IShellService _shell;
        private IRemoteConsole _console;

        public MsSqlService2017(IShellService shell, IRemoteConsole console)
        {            
            _shell = shell;            
            _console = console;
        }

        public async Task Enable(string[] args)
        {
            _console.WriteLine("Starting Microsoft SQL Server 2017", ConsoleColor.Cyan);

            if(RuntimeInfo.IsWindows)
            {
                // The service name is in single quotes so that PowerShell does not read $SQL2017
                // as a variable.
                await _shell.Run(new BuildScript
                {
                    Script = "Start-Service 'MSSQL$SQL2017'",
                    Language = "ps"
                }, disableScriptEcho: true);
            }
            else
            {
                await _shell.Run(new BuildScript
                {
                    Script = "sudo systemctl start mssql-server"
                }, disableScriptEcho: true);
            }
        }
    }    
}
