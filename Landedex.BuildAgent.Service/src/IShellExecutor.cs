/*
 * Runs one command string asynchronously, optionally hiding output, and reports whether it is
 * initialized.
 */
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Service
{
    public interface IShellExecutor
    {
        bool Initialized { get; }

        Task Execute(string command, bool hideOutput = false);
    }
}
