/*
 * Writes console text with optional foreground and background colors, which default to null. It
 * also offers QueueDrained as a task callers can await.
 */
namespace Landedex.BuildAgent.Service
{
    using System;
    using System.Threading.Tasks;

    public interface IRemoteConsole
    {
        void Write(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null);

        void WriteLine(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null);

        Task QueueDrained();
    }
}
