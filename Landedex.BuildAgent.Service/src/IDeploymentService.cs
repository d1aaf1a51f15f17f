/*
 * Declares one asynchronous RunDeployment call taking no arguments.
 */
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Service
{
    public interface IDeploymentService
    {
        Task RunDeployment();
    }
}
