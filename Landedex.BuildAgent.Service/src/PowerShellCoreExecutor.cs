/*
 * Runs commands in PowerShell Core and imports the agent's PowerShell module from the application
 * directory before the first command.
 */
using System.IO;
using System.Threading.Tasks;
using Landedex.BuildAgent.Shells;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class PowerShellCoreExecutor : IShellExecutor
    {
        private PowerShellCore _pwsh;        
        private bool _initialized;

        public bool Initialized { get { return _initialized; } }

        public PowerShellCoreExecutor(PowerShellCore pwsh)
        {
            _pwsh = pwsh;
        }

        public async Task Execute(string command, bool hideOutput = false)
        {
            // The import runs once per instance with its output hidden. A failed import is caught
            // inside PowerShell and only its message is written, so the flag is still set and
            // later commands run without the module.
            if(!_initialized)
            {
                string modulePath = Path.Combine(EnvironmentUtility.GetApplicationDirectory(), "Landedex.BuildAgent.PowerShell.dll");
                await _pwsh.Execute("try { Import-Module '" + modulePath + "' } catch { $_.Exception.Message }", true);
                _initialized = true;
            }

            await _pwsh.Execute(command, hideOutput);
        }
    }
}
