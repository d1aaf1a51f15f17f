/*
 * Declares asynchronous restore and save steps for the build cache.
 */
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Service
{
    public interface ICacheService
    {
        Task RestoreCache();

        Task SaveCache();
    }
}
