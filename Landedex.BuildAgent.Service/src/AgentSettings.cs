/*
 * Supplies the build agent's configuration by reading BuildAgentConfiguration from
 * IApplicationSettings once, on the first GetSettings call, and returning that same instance on
 * every later call.
 */
using System;
using Landedex.BuildAgent.Models;
using Landedex.Services;

namespace Landedex.BuildAgent.Service
{
    public class AgentSettings : IAgentSettings
    {
        private readonly IApplicationSettings _appSettings;
        private readonly Lazy<BuildAgentConfiguration> _config;
        

        public AgentSettings(IApplicationSettings appSettings)
        {
            _appSettings = appSettings;
            // Lazy<T> built this way uses the thread-safe ExecutionAndPublication mode, so
            // concurrent first calls still read the settings only once.
            _config = new Lazy<BuildAgentConfiguration>(() => _appSettings.GetSettings<BuildAgentConfiguration>());
        }

        public BuildAgentConfiguration GetSettings()
        {
            return _config.Value;
        }
    }
}
