/*
 * Switches the build to a chosen Python version by sourcing a virtualenv from the user's home
 * directory. Enable lists the home subdirectories whose names start with venv and parses the rest
 * of each name as a ProductVersion. It asks ProductVersion.FindMax for the best match to the
 * requested version, then sources that environment's bin/activate through the shell service. A
 * request with no match throws, and the message lists every version found.
 */
using Landedex.BuildAgent.Models;
using System.Threading.Tasks;
using System;
using System.IO;
using Landedex.Utilities;
using System.Linq;

namespace Landedex.BuildAgent.Service
{
    public class PythonStack : IStackComponent
    {
        private ProductVersion[] _versions;
        private IShellService _shell;
        private IRemoteConsole _console;

        public PythonStack(IShellService shell, IRemoteConsole console)
        {
            _shell = shell;
            _console = console;
        }

        public async Task Enable(string[] args)
        {
            // Only args[0] is used; any further arguments are ignored.
            if (args == null || args.Length == 0)
            {
                throw new ArgumentException("Specify version for Python stack.");
            }
            var version = args[0];

            // Find all versions
            _versions = new DirectoryInfo(EnvironmentUtility.GetUserHomeDirectory()).GetDirectories("venv*")
                .Select(d =>
                {
                    // Strips the four-character venv prefix, so a folder named venv3.8 yields
                    // version 3.8.
                    var ver = d.Name.Substring(4);
                    return new ProductVersion(ver);
                })
                .ToArray();

            // Find version
            var found = ProductVersion.FindMax(version, _versions);
            if (found == null)
            {
                throw new ArgumentException($"Python version not found: {version}. Available Python versions: {string.Join(", ", _versions.Select(v => v.ToString()))}");
            }

            _console.WriteLine($"Enabling Python {found}", ConsoleColor.Cyan);

            // Enable it
            if (RuntimeInfo.IsWindows)
            {
                throw new NotImplementedException("Python stack is not implemented for Windows yet.");
            }
            // The folder name is rebuilt from found.ToString(), so the path only resolves when
            // that text equals what followed venv in the original directory name.
            var venvActivate = Path.Combine(EnvironmentUtility.GetUserHomeDirectory(), $"venv{found.ToString()}/bin/activate");
            await _shell.Run(new BuildScript()
            {
                Script = $"source {venvActivate}"
            }, disableScriptEcho: false);
        }
    }
}
