/*
 * Exposes one call that returns the agent's BuildAgentConfiguration.
 */
using Landedex.BuildAgent.Models;

namespace Landedex.BuildAgent.Service
{
    public interface IAgentSettings
    {
        BuildAgentConfiguration GetSettings();
    }
}
