/*
 * Runs cmd scripts one line at a time inside PowerShell. Each line is wrapped in a RunCmd call and
 * handed to the Windows PowerShell executor when powershell.exe is on the machine, otherwise to
 * the PowerShell Core executor. Initialized reports the state of whichever executor would be
 * picked now.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Autofac;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class CmdExecutor : IShellExecutor
    {
        private ILifetimeScope _parentScope;
        private IAgentSettings _agentSettings;

        public bool Initialized { get { return GetExecutor().Initialized; } }

        public CmdExecutor(IAgentSettings agentSettings, ILifetimeScope parentScope)
        {
            _parentScope = parentScope;
            _agentSettings = agentSettings;
        }

        public async Task Execute(string command, bool hideOutput = false)
        {
            // convert script to lines
            string[] lines = command.Split('\n').Select(s => s.Trim()).ToArray();

            // Trim also strips the carriage return left by CRLF line endings, since the split is
            // on \n only. Each line runs as a separate executor call, in order.
            foreach(string l in lines)
            {
                // add call
                string lineWithCall = l;
                // Lines starting with if or for are sent as they are. Every other line gets a call
                // prefix, so build.bat becomes call build.bat.
                if(!Regex.IsMatch(l, @"^\s*if\s*", RegexOptions.IgnoreCase) &&
                    !Regex.IsMatch(l, @"^\s*for\s*", RegexOptions.IgnoreCase))
                {
                    lineWithCall = "call " + l;
                }
                
                // The line is placed inside a PowerShell single-quoted string, where a quote is
                // escaped by doubling it. For example, echo it's becomes RunCmd 'call echo it''s'.
                await GetExecutor().Execute("RunCmd '" + lineWithCall.Replace("'", "''") + "'", hideOutput);
            }
        }

        /// <summary>
        /// Looks up powershell.exe on every call and resolves the keyed executor from the parent
        /// scope each time, so no executor is cached here.
        /// </summary>
        private IShellExecutor GetExecutor()
        {
            var windowsPsPath = EnvironmentUtility.FindExecutablePath("powershell.exe");
            if (windowsPsPath != null)
            {
                // Run Cmd within Windows PowerShell
                return _parentScope.ResolveKeyed<IShellExecutor>("ps".ToLower());
            }
            else
            {
                // Run Cmd within PowerShell Core
                return _parentScope.ResolveKeyed<IShellExecutor>("pwsh".ToLower());
            }
        }
    }
}
