/*
 * Points the build at a chosen JDK on Linux by running a shell script that sets JAVA_HOME and
 * PATH. It starts from the build context's PATH when one is set, otherwise the agent process's
 * PATH. It removes entries under /usr/lib/jvm/ so an earlier JDK's bin folder cannot take
 * precedence, and puts the chosen JDK's bin first.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class JdkStack : IStackComponent
    {
        private readonly Lazy<BuildContext> _lazyBuildContext;
        private BuildContext Context { get { return _lazyBuildContext.Value; } }

        private IBuildContextService _contextService;
        private IShellService _shell;
        private IRemoteConsole _console;

        public JdkStack(IBuildContextService contextService, IShellService shell, IRemoteConsole console)
        {
            _contextService = contextService;
            _shell = shell;            
            _console = console;
            _lazyBuildContext = new Lazy<BuildContext>(() => { return _contextService.GetBuildContext(); });
        }

        public async Task Enable(string[] args)
        {
            if (args == null || args.Length == 0)
                throw new ArgumentException("Specify version for JDK stack.");

            string version = args[0];

            _console.WriteLine("Enabling JDK " + version, ConsoleColor.Cyan);

            if(RuntimeInfo.IsWindows)
            {
                throw new NotImplementedException("JDK stack is not implemented for Windows yet.");
            }

            // Remove previous (existing) JDK classpath from the running system's (original) PATH
            string existingPath = Context.EnvironmentVariables.ContainsKey("PATH") ? Context.EnvironmentVariables["PATH"] : Environment.GetEnvironmentVariable("PATH");
            // For example, /usr/lib/jvm/jdk8/bin:/usr/bin becomes /usr/bin.
            string updatedPath = String.Join(Path.PathSeparator, existingPath.Split(Path.PathSeparator).Where(p => !p.StartsWith("/usr/lib/jvm/")));

            // For version 11, the script sets JVAR to JAVA_HOME_11_X64 and uses bash indirect
            // expansion ${!JVAR} to read that variable's value into JAVA_HOME.
            await _shell.Run(new BuildScript
            {
                Script = "JVAR=JAVA_HOME_" + version + "_X64\nexport JAVA_HOME=${!JVAR}\nexport PATH=$JAVA_HOME/bin:" + updatedPath
            }, disableScriptEcho: true);
        }
    }
}
