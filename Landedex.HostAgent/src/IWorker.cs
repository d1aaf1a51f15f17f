using System.Threading.Tasks;

namespace Landedex.HostAgent
{
    public interface IWorker
    {
        string Name { get; }

        /// <summary>
        /// Starts the worker's state loop; the worker picks up where its stored status left it.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the loop and removes the worker's machine and its stored state.
        /// </summary>
        void Delete();

        Task SetStatus(WorkerStatus status);
    }
}
