using System.Threading.Tasks;

namespace Landedex.BuildAgent.Service
{
    public interface ITestService
    {
        /// <summary>
        /// Runs the test phase: discovered tests or the test scripts, with the scripts around them.
        /// </summary>
        Task RunTests();
    }
}
