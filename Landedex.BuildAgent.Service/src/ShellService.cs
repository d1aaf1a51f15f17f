/*
 * Runs build scripts by choosing a shell executor by language and passing the script to it. A
 * single run first clears the context's pending environment variables. It then picks the language,
 * defaulting by platform and redirecting ps to pwsh where Windows PowerShell is unavailable. Next
 * it echoes the script to the remote console and executes it, and afterwards it copies any pending
 * variables into the build context's environment. The list overload applies platform and
 * environment-variable rules to skip scripts, then runs the rest in order.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autofac;
using Landedex.BuildAgent.Shells;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class ShellService : IShellService
    {
        /// <summary>
        /// The context is resolved on first use rather than in the constructor, and the same
        /// context is used for every later call.
        /// </summary>
        private readonly Lazy<BuildContext> _lazyBuildContext;
        private BuildContext Context { get { return _lazyBuildContext.Value; } }

        private ILifetimeScope _scope;
        private IRemoteConsole _remoteConsole;
        private IAgentSettings _agentSettings;
        private IBuildContextService _contextService;
        /// <summary>
        /// Null until the first run on Windows. After that it caches whether powershell.exe was
        /// found, so the lookup happens at most once per instance.
        /// </summary>
        private bool? _windowsPowerShellInstalled;

        public ShellService(ILifetimeScope scope, IAgentSettings agentSettings, IRemoteConsole remoteConsole, IBuildContextService contextService)
        {
            _scope = scope;
            _remoteConsole = remoteConsole;
            _contextService = contextService;
            _agentSettings = agentSettings;
            _lazyBuildContext = new Lazy<BuildContext>(() => { return _contextService.GetBuildContext(); });
        }

        public IShellExecutor GetExecutor(string language)
        {
            // Executors are registered under lowercase keys, so language matching is
            // case-insensitive. A language with no registration makes the Autofac resolve throw.
            return _scope.ResolveKeyed<IShellExecutor>(language.ToLower());
        }

        public async Task Run(BuildScript script, bool disableScriptEcho = false, bool hideOutput = false)
        {
            if (string.IsNullOrEmpty(script.Script))
                throw new System.ArgumentNullException("script.script");

            // Cleared before every script so that variables staged by an earlier script are not
            // applied again after this one.
            Context.PendingEnvironmentVariables.Clear();

            if(RuntimeInfo.IsWindows && _windowsPowerShellInstalled == null)
            {
                _windowsPowerShellInstalled = EnvironmentUtility.FindExecutablePath("powershell.exe") != null;
            }

            string scriptLanguage = script.Language;
            // With no language given, scripts run as cmd on Windows and as sh elsewhere.
            if (string.IsNullOrEmpty(scriptLanguage))
            {
                if(RuntimeInfo.IsWindows)
                {
                    scriptLanguage = "cmd";
                }
                else
                {
                    scriptLanguage = "sh";
                }
            }
            else if ("ps".Equals(scriptLanguage, System.StringComparison.OrdinalIgnoreCase))
            {
                // "ps" means Windows Power Shell on Windows boxes; turn on Pwsh if we're on a non-Windows box or
                // if we're on a Windows box without Windows PowerShell installed
                if (!RuntimeInfo.IsWindows ||
                    (_windowsPowerShellInstalled.HasValue && !_windowsPowerShellInstalled.Value))
                {
                    scriptLanguage = "pwsh";
                }
            }

            string scriptToOutput = script.DisplayScript;
            // An empty DisplayScript turns the echo off, and null echoes the script text itself.
            // Any other value is shown in place of the script.
            if (scriptToOutput != "" && !disableScriptEcho)
            {
                if (scriptToOutput == null)
                {
                    scriptToOutput = script.Script;
                }
                _remoteConsole.WriteLine(scriptToOutput, System.ConsoleColor.Cyan);
            }

            await GetExecutor(scriptLanguage).Execute(script.Script, hideOutput);

            // Apply pending environment variable changes
            foreach (string key in Context.PendingEnvironmentVariables.Keys)
            {
                // Pending changes reach the environment only after the executor returns. If it
                // throws, they are not applied, and the next run clears them.
                Context.EnvironmentVariables[key] = Context.PendingEnvironmentVariables[key];
            }
        }

        public async Task Run(IList<BuildScript> scripts, string groupName = null, bool disableScriptEcho = false, bool hideOutput = false)
        {
            if (scripts == null || scripts.Count == 0)
                return;

            if(groupName != null)
            {
                _remoteConsole.WriteLine("Running \"" + groupName + "\" scripts", System.ConsoleColor.Gray);
            }

            // Both flags are read once per list, so a script that changes these variables affects
            // only later calls.
            bool enableBashWindows = Context.EnvironmentVariables.ContainsKey("LANDEDEX_YML_ENABLE_SH_WINDOWS") &&
                "true".Equals(Context.EnvironmentVariables["LANDEDEX_YML_ENABLE_SH_WINDOWS"], System.StringComparison.OrdinalIgnoreCase);

            bool disablePsLinux = Context.EnvironmentVariables.ContainsKey("LANDEDEX_YML_DISABLE_PS_LINUX") &&
                "true".Equals(Context.EnvironmentVariables["LANDEDEX_YML_DISABLE_PS_LINUX"], System.StringComparison.OrdinalIgnoreCase);

            foreach (BuildScript script in scripts)
            {
                // skip 'sh' scripts if not Linux and 'LANDEDEX_YML_ENABLE_SH_WINDOWS' is not 'true'
                if((!RuntimeInfo.IsWindows && "cmd".Equals(script.Language, System.StringComparison.OrdinalIgnoreCase)) ||
                    ("ps".Equals(script.Language, System.StringComparison.OrdinalIgnoreCase) && !RuntimeInfo.IsWindows && disablePsLinux) ||
                    ("sh".Equals(script.Language, System.StringComparison.OrdinalIgnoreCase) && RuntimeInfo.IsWindows && !enableBashWindows))
                {
                    // cmd never runs off Windows. ps off Windows is skipped only when
                    // LANDEDEX_YML_DISABLE_PS_LINUX is true, and sh on Windows runs only when
                    // LANDEDEX_YML_ENABLE_SH_WINDOWS is true. A script with no language is never
                    // skipped here.
                    continue;
                }

                await this.Run(script, disableScriptEcho, hideOutput);
            }
        }

        public void Stop()
        {
            // Stops every shell registered in the scope, not only the one that ran the last
            // script.
            foreach (IShell shell in _scope.Resolve<IEnumerable<IShell>>())
            {
                shell.Stop();
            }
        }
    }
}
