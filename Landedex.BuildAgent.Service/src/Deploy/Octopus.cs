/*
 * Registers the Octopus provider under the key "octopus". Its Deploy uploads each selected NuGet
 * or zip artifact as a multipart form to the server's raw package endpoint, using one client whose
 * API key header is set once for every upload.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autofac;

namespace Landedex.Deploy.Octopus
{
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<OctopusDeploymentProvider>().Keyed<IDeploymentProvider>("octopus");
        }
    }

    /// <summary>
    /// Pushes the package artifacts (NuGet packages and zips) to an Octopus Deploy server's
    /// package API. Settings: server, apiKey, artifact.
    /// </summary>
    public class OctopusDeploymentProvider : IDeploymentProvider
    {
        public async Task Deploy(IDeploymentConsole console, DeploymentContext context, Dictionary<string, string> settings, CancellationToken cancellationToken)
        {
            var server = settings.Required("Octopus", "server").TrimEnd('/');
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Add("X-Octopus-ApiKey", settings.Required("Octopus", "apiKey"));

            foreach (var package in context.SelectArtifacts(settings, ArtifactType.NuGetPackage, ArtifactType.Zip))
            {
                console.WriteLine($"Pushing {package.FileName} to {server}");
                using var file = File.OpenRead(await package.GetFile(cancellationToken));
                var content = new MultipartFormDataContent { { new StreamContent(file), "file", package.FileName } };
                // replace=true asks the server to overwrite a package it already holds.
                var response = await client.PostAsync(server + "/api/packages/raw?replace=true", content, cancellationToken);
                // A failed status throws here, so the packages after it are not pushed.
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
