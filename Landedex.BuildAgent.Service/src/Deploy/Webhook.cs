using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Landedex.BuildAgent.Service;
using Landedex.Utilities;

namespace Landedex.Deploy.Webhook
{
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<WebhookDeploymentProvider>().Keyed<IDeploymentProvider>("webhook");
        }
    }

    /// <summary>
    /// POSTs the deployment (the build's identity, repository fields, variables and artifacts
    /// with their URLs) as JSON to a URL. Settings: url, authorization (the header's value),
    /// artifact. The job's secure variables are left out.
    /// </summary>
    public class WebhookDeploymentProvider : IDeploymentProvider
    {
        private readonly IBuildContextService _buildContextService;

        public WebhookDeploymentProvider(IBuildContextService buildContextService)
        {
            _buildContextService = buildContextService;
        }

        public async Task Deploy(IDeploymentConsole console, DeploymentContext context, Dictionary<string, string> settings, CancellationToken cancellationToken)
        {
            var url = settings.Required("Webhook", "url");

            // Each deployment has its own copy of the context, so it is changed in place.
            var artifacts = context.SelectArtifacts(settings);
            context.Artifacts.Clear();
            foreach (var artifact in artifacts)
            {
                context.Artifacts.Add(artifact);
            }
            foreach (var variable in _buildContextService.GetBuildContext().JobConfiguration.EnvironmentVariables.Where(v => v.Value != null && v.Value.IsEncrypted))
            {
                context.EnvironmentVariables.Remove(variable.Name);
            }
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonUtility.Serialize(context), Encoding.UTF8, "application/json")
            };
            if (settings.Optional("authorization") != null)
            {
                request.Headers.TryAddWithoutValidation("Authorization", settings.Optional("authorization"));
            }

            console.WriteLine($"Sending the deployment to {url}");
            using var client = new HttpClient();
            var response = await client.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();
        }
    }
}
