/*
 * Points the build at a chosen JDK on Linux by running a shell script that sets JAVA_HOME and
 * PATH. It starts from the shell session's own PATH, so what earlier stacks put there stays. It
 * removes entries under /usr/lib/jvm/ so an earlier JDK's bin folder cannot take precedence, and
 * puts the chosen JDK's bin first.
 */
using System;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class JdkStack : IStackComponent
    {
        private IShellService _shell;
        private IRemoteConsole _console;

        public JdkStack(IShellService shell, IRemoteConsole console)
        {
            _shell = shell;            
            _console = console;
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

            // For version 11, the script sets JVAR to JAVA_HOME_11_X64 and uses bash indirect
            // expansion ${!JVAR} to read that variable's value into JAVA_HOME. Previous JDKs are
            // removed from the session's PATH: /usr/lib/jvm/jdk8/bin:/usr/bin becomes /usr/bin.
            await _shell.Run(new BuildScript
            {
                Script = "JVAR=JAVA_HOME_" + version + "_X64\nexport JAVA_HOME=${!JVAR}\nexport PATH=$JAVA_HOME/bin:$(printf %s \"$PATH\" | tr : '\\n' | grep -v '^/usr/lib/jvm/' | paste -sd :)"
            }, disableScriptEcho: true);
        }
    }
}
