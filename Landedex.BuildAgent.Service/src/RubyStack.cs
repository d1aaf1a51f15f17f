/*
 * Selects a Ruby version for the build by running rvm use with the first argument through the
 * shell service. Unlike the Python stack, it never checks the version against what is installed on
 * the machine. On Windows it throws after the console message.
 */
using Landedex.BuildAgent.Models;
using System.Threading.Tasks;
using System;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class RubyStack : IStackComponent
    {
        private IShellService _shell;
        private IRemoteConsole _console;

        public RubyStack(IShellService shell, IRemoteConsole console)
        {
            _shell = shell;
            _console = console;
        }

        public async Task Enable(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                throw new ArgumentException("Specify version for Ruby stack.");
            }
            var version = args[0];

            _console.WriteLine($"Enabling Ruby {version}", ConsoleColor.Cyan);

            // Enable it
            if (RuntimeInfo.IsWindows)
            {
                throw new NotImplementedException("Ruby stack is not implemented for Windows yet.");
            }
            // The version string goes into the script text unchanged, e.g. args of [2.7] gives rvm
            // use 2.7.
            await _shell.Run(new BuildScript()
            {
                Script = $"rvm use {version}"
            }, disableScriptEcho: false);
        }
    }
}
