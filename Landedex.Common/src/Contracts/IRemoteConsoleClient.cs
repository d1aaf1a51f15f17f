using System.Threading.Tasks;
using Landedex.RemoteConsole;

namespace Landedex.Contracts
{
    /// <summary>
    /// Takes a job's console output and passes it on toward the server.
    /// </summary>
    public interface IRemoteConsoleClient
    {
        Task ConsoleWrite(string jobId, JobWriteConsoleEventArgs args);
    }
}
