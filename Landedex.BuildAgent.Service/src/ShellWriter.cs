/*
 * Forwards text written by a shell to the remote console unchanged, without adding a line break.
 */
using Landedex.BuildAgent.Shells;

namespace Landedex.BuildAgent.Service
{
    public class ShellWriter : IShellWriter
    {
        private IRemoteConsole _remoteConsole;

        public ShellWriter(IRemoteConsole remoteConsole)
        {
            _remoteConsole = remoteConsole;
        }

        public void Write(string value)
        {
            _remoteConsole.Write(value);
        }
    }
}
