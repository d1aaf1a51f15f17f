using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;

namespace Landedex.Deploy.BinTray
{
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<BinTrayDeploymentProvider>().Keyed<IDeploymentProvider>("bintray");
        }
    }

    /// <summary>
    /// Puts the artifacts as the content of a package version through BinTray's REST API.
    /// Settings: username, apiKey, subject (the username when none), repo, package, version (the
    /// build's when none), publish, artifact, and apiUrl for another server.
    /// </summary>
    public class BinTrayDeploymentProvider : IDeploymentProvider
    {
        public async Task Deploy(IDeploymentConsole console, DeploymentContext context, Dictionary<string, string> settings, CancellationToken cancellationToken)
        {
            var username = settings.Required("BinTray", "username");
            var apiKey = settings.Required("BinTray", "apiKey");
            var version = settings.Optional("version", context.BuildVersion);
            var content = $"{settings.Optional("apiUrl", "https://api.bintray.com").TrimEnd('/')}/content/{settings.Optional("subject", username)}/" +
                $"{settings.Required("BinTray", "repo")}/{settings.Required("BinTray", "package")}/{version}";

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + apiKey)));
            foreach (var artifact in context.SelectArtifacts(settings))
            {
                console.WriteLine($"Uploading {artifact.FileName} to {content}");
                using var file = File.OpenRead(await artifact.GetFile(cancellationToken));
                var response = await client.PutAsync($"{content}/{Uri.EscapeDataString(artifact.FileName)}?publish={(settings.Flag("publish") ? 1 : 0)}", new StreamContent(file), cancellationToken);
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
