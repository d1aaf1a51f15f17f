/*
 * Runs the agent once: applies environment-variable overrides to the settings object, connects the
 * client, then hands control to the build runner. The settings are changed in place through
 * GetSettings, so the overrides must come before the connect and run calls to reach them. The
 * client is built by the factory only on first use in Run, not when the agent is constructed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;

namespace Landedex.BuildAgent.Service
{
    public class Agent : IAgent
    {
        private readonly Lazy<ISignalrClient> _signalrClient;
        private IBuildRunner _buildRunner;
        private IAgentSettings _agentSettings;

        private ISignalrClient SignalrClient => _signalrClient.Value;

        public Agent(ISignalrClientFactory signalrClientFactory, IBuildRunner buildRunner, IAgentSettings agentSettings)
        {
            _signalrClient = new Lazy<ISignalrClient>(signalrClientFactory.GetClient);
            _buildRunner = buildRunner;
            _agentSettings = agentSettings;
        }

        public async Task Run(CancellationToken token)
        {
            OverrideAgentSettings();
            await SignalrClient.ConnectAsync();
            // The build runner starts only after ConnectAsync has completed.
            await _buildRunner.RunAsync();
        }

        private void OverrideAgentSettings()
        {
            var buildAgentMode = _agentSettings.GetSettings().Mode;
            // If the variable is unset or names no enum member, TryParse fails and the configured
            // Mode is kept; matching ignores case.
            if (Enum.TryParse(Environment.GetEnvironmentVariable("LANDEDEX_BUILD_AGENT_MODE"), true, out buildAgentMode))
            {
                Console.WriteLine($"Build agent 'Mode' setting overridden to: {buildAgentMode}");
                _agentSettings.GetSettings().Mode = buildAgentMode;
            }

            var projectBuildsDirectory = Environment.GetEnvironmentVariable("LANDEDEX_BUILD_AGENT_PROJECTS_BUILDS_PATH");
            if (!string.IsNullOrEmpty(projectBuildsDirectory))
            {
                Console.WriteLine($"Build agent 'ProjectBuildsDirectory' setting overridden to: {projectBuildsDirectory}");
                _agentSettings.GetSettings().ProjectBuildsDirectory = projectBuildsDirectory;
            }

            var doNotDeleteBuildFolderOnFinish = Environment.GetEnvironmentVariable("LANDEDEX_BUILD_AGENT_DONT_DELETE_BUILD_FOLDER");
            if (!string.IsNullOrEmpty(doNotDeleteBuildFolderOnFinish))
            {
                Console.WriteLine($"Build agent 'DoNotDeleteBuildFolderOnFinish' setting overridden to: {doNotDeleteBuildFolderOnFinish}");
                // Only a case-insensitive "true" sets the flag; any other non-empty value, such as
                // "yes", sets it to false rather than keeping the configured value.
                _agentSettings.GetSettings().DoNotDeleteBuildFolderOnFinish = doNotDeleteBuildFolderOnFinish.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
