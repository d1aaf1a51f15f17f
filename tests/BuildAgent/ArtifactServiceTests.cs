/*
 * Checks in process that the artifact service, resolved from the agent's Autofac container, zips a
 * registered folder, uploads it to the StandInServer and records it both on the server's job and
 * on the build context. Environment variables point the agent at the server and worker before the
 * container is built. The shared SignalR client is connected before packaging starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Autofac;
using Landedex.BuildAgent.Models;
using Landedex.BuildAgent.Service;
using Landedex.Deploy;
using Landedex.Tests.Support;
using Xunit;

namespace Landedex.Tests.BuildAgent
{
    public class ArtifactServiceTests
    {
        [Fact]
        public async Task RegisteredFolderIsZippedUploadedAndRecorded()
        {
            await using var server = new StandInServer();
            // The job is queued for "artifact-worker" before the agent is built, so the worker id
            // set next already has a job on the server.
            await server.SubmitJob(new { workerId = "artifact-worker", context = new { jobId = "artifact-job" } });
            // These variables are process-wide, so they stay set for any other test running in the
            // same process.
            Environment.SetEnvironmentVariable("LANDEDEX_URL", server.Url);
            Environment.SetEnvironmentVariable("LANDEDEX_WORKER_ID", "artifact-worker");
            using var container = AgentContainer.Build(new Dictionary<string, string> { ["LandeDex:Mode"] = "Process" });

            var factory = container.Resolve<ISignalrClientFactory>();
            // GetClient returns one shared instance, so connecting it here connects the client
            // that any later GetClient caller receives.
            Assert.Same(factory.GetClient(), factory.GetClient());
            await factory.GetClient().ConnectAsync();
            var context = container.Resolve<IBuildContextService>().GetBuildContext();
            // Artifact paths below are relative to this folder: "site" means <temp>/site.
            context.BuildFolder = Directory.CreateTempSubdirectory("artifacts-").FullName;
            Directory.CreateDirectory(Path.Combine(context.BuildFolder, "site", "css"));
            File.WriteAllText(Path.Combine(context.BuildFolder, "site", "css", "a.css"), "body{}");

            var artifacts = container.Resolve<IArtifactService>();
            artifacts.AddArtifact(new BuildArtifactModel { Path = "site", FileName = "site.zip", Name = "web", Type = ArtifactType.Zip });
            // This folder does not exist, and Package must pass over it without throwing, because
            // the Single call below expects exactly one stored artifact.
            artifacts.AddArtifact(new BuildArtifactModel { Path = "missing", FileName = "missing.zip", Name = "none", Type = ArtifactType.Zip });
            await artifacts.Package();

            var stored = (await server.GetJob("artifact-job"))["artifacts"].Single();
            Assert.Equal(("site.zip", "web", "Zip"), ((string)stored["fileName"], (string)stored["name"], (string)stored["type"]));
            var zip = new ZipArchive(new MemoryStream(await new HttpClient().GetByteArrayAsync((string)stored["url"])));
            // Entry names are relative to the registered folder, so site/css/a.css is stored as
            // css/a.css. Backslashes are turned into slashes so the check holds when entries were
            // written with Windows separators.
            Assert.Equal("css/a.css", zip.Entries.Single().FullName.Replace('\\', '/'));
            // The build context's own list must carry the same url and size that the server
            // stored.
            var recorded = context.Artifacts.Single(a => a.FileName == "site.zip");
            Assert.Equal((string)stored["url"], recorded.Url);
            Assert.Equal((long)stored["size"], recorded.Size);
        }
    }
}
