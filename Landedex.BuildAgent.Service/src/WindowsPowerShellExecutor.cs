/*
 * Runs commands in Windows PowerShell. It prepares the session before the first command, then
 * passes each command to ExecuteInternal, which subclasses can override.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Landedex.BuildAgent.Shells;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class WindowsPowerShellExecutor : IShellExecutor
    {
        protected WindowsPowerShell _ps;
        private bool _initialized;

        public bool Initialized { get { return _initialized; } }

        public WindowsPowerShellExecutor(WindowsPowerShell ps)
        {
            _ps = ps;
        }

        public async Task Execute(string command, bool hideOutput = false)
        {
            if (!_initialized)
            {
                // PowerShell Core defines $IsWindows and $IsLinux itself, and variable names are
                // case-insensitive, so setting them here lets the same scripts test the platform.
                // The three modules are then imported in one hidden call, with the agent DLL taken
                // from its netfx folder.
                await _ps.Execute("$isWindows = $true; $isLinux = $false;", true);
                string powerShellPath = Path.Combine(EnvironmentUtility.GetApplicationDirectory(), "netfx", "Landedex.BuildAgent.PowerShell.dll");
                string buildAgentModulePath = Path.Combine(EnvironmentUtility.GetApplicationDirectory(), "PsModules", "avvm");
                string nodeJsModulePath = Path.Combine(EnvironmentUtility.GetApplicationDirectory(), "PsModules", "nodejs-utils");
                await _ps.Execute("Import-Module '" + powerShellPath + "'\nImport-Module '" + buildAgentModulePath + "'\nImport-Module '" + nodeJsModulePath + "'",
                    true);
                _initialized = true;
            }

            await ExecuteInternal(command, hideOutput);
        }

        /// <summary>
        /// Runs after initialization on every call, so overrides always see a prepared session.
        /// </summary>
        protected virtual Task ExecuteInternal(string command, bool hideOutput = false)
        {
            return _ps.Execute(command, hideOutput);
        }
    }
}
