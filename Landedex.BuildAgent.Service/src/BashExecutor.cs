/*
 * Adapts the bash shell to the executor interface by passing each command and the hide-output flag
 * straight through. It reports itself initialized from the start because it runs no setup step.
 */
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Service
{
    public class BashExecutor : IShellExecutor
    {
        private Landedex.BuildAgent.Shells.BashShell _bash;

        public BashExecutor(Landedex.BuildAgent.Shells.BashShell bash)
        {
            _bash = bash;
        }

        public bool Initialized { get { return true; } }

        public async Task Execute(string command, bool hideOutput = false)
        {
            await _bash.Execute(command, hideOutput);
        }
    }
}
