using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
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
    /// with their URLs) as JSON to a URL. Settings: url, authorization (the header's value).
    /// </summary>
    public class WebhookDeploymentProvider : IDeploymentProvider
    {
        public async Task Deploy(IDeploymentConsole console, DeploymentContext context, Dictionary<string, string> settings, CancellationToken cancellationToken)
        {
            var url = settings.Required("Webhook", "url");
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
