/*
 * Runs a build asynchronously and yields an integer result.
 */
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Service
{
    public interface IBuildRunner
    {
        Task<int> RunAsync();
    }
}
