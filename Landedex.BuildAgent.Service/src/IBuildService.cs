/*
 * Declares a single asynchronous RunBuild call with no arguments or result.
 */
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Service
{
    public interface IBuildService
    {
        Task RunBuild();
    }
}
