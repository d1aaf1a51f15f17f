using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octokit;

namespace Landedex.Deploy.GitHub
{
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<GitHubDeploymentProvider>().Keyed<IDeploymentProvider>("github");
        }
    }

    /// <summary>
    /// Creates a release for the build's tag, or "v" and its version, and uploads the artifacts as
    /// its assets. Settings: authToken, repository ("owner/name"), release (its name; the tag when
    /// none), tag, description, draft, prerelease, artifact, and apiUrl for another GitHub API.
    /// </summary>
    public class GitHubDeploymentProvider : IDeploymentProvider
    {
        public async Task Deploy(IDeploymentConsole console, DeploymentContext context, Dictionary<string, string> settings, CancellationToken cancellationToken)
        {
            var repository = settings.Required("GitHub", "repository").Split('/');
            if (repository.Length != 2)
            {
                throw new ArgumentException("GitHub deployment needs the \"repository\" setting as owner/name.");
            }
            var client = new GitHubClient(new ProductHeaderValue("Landedex"), new Uri(settings.Optional("apiUrl", "https://api.github.com/")))
            {
                Credentials = new Credentials(settings.Required("GitHub", "authToken"))
            };

            var tag = settings.Optional("tag", !string.IsNullOrEmpty(context.RepositoryTag) ? context.RepositoryTag : "v" + context.BuildVersion);
            console.WriteLine($"Creating release {tag} of {repository[0]}/{repository[1]}");
            var release = await client.Repository.Release.Create(repository[0], repository[1], new NewRelease(tag)
            {
                Name = settings.Optional("release", tag),
                Body = settings.Optional("description"),
                Draft = settings.Flag("draft"),
                Prerelease = settings.Flag("prerelease"),
                TargetCommitish = context.RepositoryCommitId
            });

            foreach (var artifact in context.SelectArtifacts(settings))
            {
                console.WriteLine($"Uploading {artifact.FileName} to release {tag}");
                using var file = File.OpenRead(await artifact.GetFile(cancellationToken));
                await client.Repository.Release.UploadAsset(release, new ReleaseAssetUpload(artifact.FileName, "application/octet-stream", file, TimeSpan.FromMinutes(30)), cancellationToken);
            }
        }
    }
}
