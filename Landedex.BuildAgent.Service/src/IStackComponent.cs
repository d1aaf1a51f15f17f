/*
 * A stack piece enabled with string arguments; AgentModule keys each one by name, such as go or
 * redis.
 */
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Service
{
    public interface IStackComponent
    {
        Task Enable(string[] args);
    }
}
