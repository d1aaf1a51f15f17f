/*
 * Holds one deployment job: the provider's name, its string key-value settings and the deployment
 * context it runs with.
 */
using System.Collections.Generic;
using Landedex.Deploy;

namespace Landedex.BuildAgent.Models
{
    public class DeploymentTask
    {
        public string ProviderName { get; set; }
        public Dictionary<string, string> ProviderSettings { get; set; }
        public DeploymentContext DeploymentContext { get; set; }
    }
}
