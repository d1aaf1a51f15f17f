/*
 * Instead of deploying anything itself, this provider asks the server through the SignalR client
 * to deploy the current job to a named environment. Every setting except "environment" is passed
 * along as that deployment's settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;
using Landedex.Deploy;
using Newtonsoft.Json.Linq;

namespace Landedex.BuildAgent.Service
{
    /// <summary>
    /// The "environment" provider: asks the server to deploy this build to the environment its
    /// "environment" setting names, with the other settings as the deployment's settings.
    /// </summary>
    public class EnvironmentDeploymentProvider : IDeploymentProvider
    {
        private readonly IBuildContextService _contextService;
        private readonly Lazy<ISignalrClient> _signalrClient;

        public EnvironmentDeploymentProvider(IBuildContextService contextService, ISignalrClientFactory signalrClientFactory)
        {
            _contextService = contextService;
            // Lazy delays the factory call until the first Deploy, and later calls on this
            // instance reuse that client.
            _signalrClient = new Lazy<ISignalrClient>(signalrClientFactory.GetClient);
        }

        public async Task Deploy(IDeploymentConsole console, DeploymentContext context, Dictionary<string, string> settings, CancellationToken cancellationToken)
        {
            // The key matches in any case; with no such key, FirstOrDefault yields a pair whose
            // Value is null, which the check below rejects.
            var environmentName = settings.FirstOrDefault(s => s.Key.Equals("environment", StringComparison.OrdinalIgnoreCase)).Value;
            if (string.IsNullOrEmpty(environmentName))
            {
                throw new ArgumentException("Environment deployment needs the \"environment\" setting.");
            }

            var deploymentSettings = new DeploymentSettingsModel();
            foreach (var setting in settings.Where(s => !s.Key.Equals("environment", StringComparison.OrdinalIgnoreCase)))
            {
                deploymentSettings.Settings[setting.Key] = setting.Value;
            }

            console.WriteLine($"Starting deployment to environment \"{environmentName}\"");
            // A false answer means the server did not start the deployment, and throwing makes
            // this deployment fail.
            if (!await _signalrClient.Value.StartEnvironmentDeployment(_contextService.GetBuildContext().JobId, environmentName, deploymentSettings))
            {
                throw new Exception($"Deployment to environment \"{environmentName}\" was not started.");
            }
        }
    }
}
