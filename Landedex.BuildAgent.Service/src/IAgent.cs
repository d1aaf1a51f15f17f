/*
 * Declares the agent's single asynchronous Run, which takes a CancellationToken.
 */
namespace Landedex.BuildAgent.Service
{
    using System.Threading;
    using System.Threading.Tasks;

    public interface IAgent
    {
        Task Run(CancellationToken token);
    }
}
