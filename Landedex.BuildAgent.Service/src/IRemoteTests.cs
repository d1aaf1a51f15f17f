/*
 * Receives arrays of test add and update requests per job id from TestsController, plus an
 * awaitable QueueDrained.
 */
using System.Threading.Tasks;
using Landedex.BuildAgent.Api;

namespace Landedex.BuildAgent.Service
{
    public interface IRemoteTests
    {
        void AddTests(string jobId, AddTestRequest[] tests);

        void UpdateTests(string jobId, UpdateTestRequest[] tests);

        Task QueueDrained();
    }
}
