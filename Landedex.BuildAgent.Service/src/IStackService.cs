/*
 * Declares asynchronous stack configuration and service start steps.
 */
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Service
{
    public interface IStackService
    {
        Task ConfigureStack();

        Task StartServices();
    }
}
