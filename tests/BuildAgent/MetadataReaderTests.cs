/*
 * Checks the metadata readers that give the agent its server URL and worker id, each resolved from
 * AgentContainer under a BuildAgentMode key, and the IMetadataService that picks among them by the
 * configured mode. The readers take their data from a settings file, from Hyper-V key-value pool
 * files in a folder, or over HTTP from metadata endpoints that a local HttpListener plays. Each
 * test points the container at its source through LandeDex: configuration keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Autofac;
using Landedex.BuildAgent.Models;
using Landedex.BuildAgent.Service;
using Landedex.Tests.Support;
using Landedex.Utilities;
using Xunit;

namespace Landedex.Tests.BuildAgent
{
    public class MetadataReaderTests
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("metadata-").FullName;

        /// <summary>
        /// With null settings, the container is built from an empty dictionary.
        /// </summary>
        private IContainer Container(Dictionary<string, string> settings = null) => AgentContainer.Build(settings ?? new Dictionary<string, string>());

        [Fact]
        public async Task ServicePicksTheReaderOfTheModeAtItsFirstCallAndKeepsTheAnswer()
        {
            var file = Path.Combine(_folder, "vm-settings.json");
            File.WriteAllText(file, "{ \"LandedexUrl\": \"http://server\", \"WorkerId\": \"vm-worker\" }");
            using var container = Container(new Dictionary<string, string> { ["LandeDex:Mode"] = "Process", ["LandeDex:VmSettingsFile"] = file });
            var service = container.Resolve<IMetadataService>();

            // Set after the container was built, as the agent's environment override does.
            container.Resolve<IAgentSettings>().GetSettings().Mode = BuildAgentMode.HostedAgent;
            // The service reads the mode at this first call, so it uses HostedAgent, set after the
            // container was built, and not the configured Process. That mode's reader returns the
            // values from VmSettingsFile.
            var metadata = await service.GetWorkerMetadata();

            Assert.Equal(("http://server", "vm-worker"), (metadata.LandedexUrl, metadata.WorkerId));
            // Both calls return the same Task instance, so the answer from the first call is kept
            // and never read again.
            Assert.Same(service.GetWorkerMetadata(), service.GetWorkerMetadata());
        }

        [Fact]
        public void EveryModeWithAWorkerHostHasItsReader()
        {
            using var container = Container();
            Assert.IsType<VmSettingsJsonMetadataReader>(container.ResolveKeyed<IMetadataReader>(BuildAgentMode.BuildWorkerApi));
            Assert.IsType<ProcessMetadataReader>(container.ResolveKeyed<IMetadataReader>(BuildAgentMode.Process));
            Assert.IsType<DockerMetadataReader>(container.ResolveKeyed<IMetadataReader>(BuildAgentMode.Docker));
            Assert.IsType<VMwareMetadataReader>(container.ResolveKeyed<IMetadataReader>(BuildAgentMode.VSphere));
            Assert.IsType<LinuxHyperVMetadataReader>(container.ResolveKeyed<IMetadataReader>(BuildAgentMode.HyperV));
            Assert.IsType<AmazonEC2MetadataReader>(container.ResolveKeyed<IMetadataReader>(BuildAgentMode.AmazonEC2));
            Assert.IsType<GceMetadataReader>(container.ResolveKeyed<IMetadataReader>(BuildAgentMode.GoogleGCE));
            // LocalPhysicalMachine has no reader registered.
            container.Resolve<IAgentSettings>().GetSettings().Mode = BuildAgentMode.LocalPhysicalMachine;
            var service = container.Resolve<IMetadataService>();
            // Record.Exception catches only what GetWorkerMetadata throws synchronously, since the
            // lambda does not await. So the NotSupportedException must be thrown at the call
            // itself.
            Assert.IsType<NotSupportedException>(Record.Exception(() => { service.GetWorkerMetadata(); }));
        }

        [Fact]
        public async Task VmSettingsReaderWaitsForAWholeFile()
        {
            var file = Path.Combine(_folder, "late.json");
            // The file is cut off in the middle of the JSON.
            File.WriteAllText(file, "{ \"LandedexUrl\": \"http://ser");
            using var container = Container(new Dictionary<string, string> { ["LandeDex:VmSettingsFile"] = file });
            var reading = container.ResolveKeyed<IMetadataReader>(BuildAgentMode.HostedAgent).ReadMetadata();

            // After 1.5 seconds of a broken file, the read must still be pending and not failed.
            await Task.Delay(1500);
            Assert.False(reading.IsCompleted);
            File.WriteAllText(file, "{ \"LandedexUrl\": \"http://server\", \"WorkerId\": \"w\" }");
            // Once the file is whole, the read must finish within five seconds.
            Assert.Equal("w", (await reading.WaitAsync(TimeSpan.FromSeconds(5))).WorkerId);
        }

        [Fact]
        public async Task LinuxHyperVReaderSaysStartedAndWaitsForTheJob()
        {
            using var container = Container(new Dictionary<string, string> { ["LandeDex:KvpPoolDirectory"] = _folder });
            // Pool 0 is the file the host side writes; the reader answers in pool 1.
            var hostPool = Path.Combine(_folder, ".kvp_pool_0");
            LinuxHyperVMetadataReader.WriteItem(hostPool, "LandedexUrl", "http://server");
            var reading = container.ResolveKeyed<IMetadataReader>(BuildAgentMode.HyperV).ReadMetadata();

            await Task.Delay(1500);
            // Before any job arrives, the reader has written WorkerStarted = "true" to pool 1, and
            // it keeps waiting for StartJob.
            Assert.Equal("true", LinuxHyperVMetadataReader.ReadItems(Path.Combine(_folder, ".kvp_pool_1"))["WorkerStarted"]);
            Assert.False(reading.IsCompleted);

            LinuxHyperVMetadataReader.WriteItem(hostPool, "WorkerId", "hv-worker");
            LinuxHyperVMetadataReader.WriteItem(hostPool, "StartJob", "true");
            var metadata = await reading.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(("http://server", "hv-worker"), (metadata.LandedexUrl, metadata.WorkerId));
            // Pool 0 holds exactly the three items written here, at 2560 bytes each.
            Assert.Equal(3 * 2560, new FileInfo(hostPool).Length);
        }

        [Fact]
        public async Task CloudReadersAskTheMetadataServices()
        {
            var port = EnvironmentUtility.GetFreeTcpPort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var requests = new List<string>();
            // A background loop answers every request and records it, for as long as the listener
            // runs.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var path = context.Request.Url.AbsolutePath;
                    // Logs the method, the path and whichever metadata header was sent,
                    // Metadata-Flavor or the token header.
                    requests.Add($"{context.Request.HttpMethod} {path} {context.Request.Headers["Metadata-Flavor"]}{context.Request.Headers["X-aws-ec2-metadata-token"]}");
                    // Answers the token request, the user-data JSON and the landedexUrl attribute.
                    // Any other path, including the workerId attribute, gets "gce-worker".
                    var answer = path switch
                    {
                        "/latest/api/token" => "token-1",
                        "/latest/user-data" => "{ \"LandedexUrl\": \"http://ec2\", \"WorkerId\": \"ec2-worker\" }",
                        "/computeMetadata/v1/instance/attributes/landedexUrl" => "http://gce",
                        _ => "gce-worker"
                    };
                    var bytes = System.Text.Encoding.UTF8.GetBytes(answer);
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });

            using var container = Container(new Dictionary<string, string>
            {
                ["LandeDex:AmazonEC2MetadataUrl"] = $"http://127.0.0.1:{port}",
                ["LandeDex:GceMetadataUrl"] = $"http://127.0.0.1:{port}"
            });
            var ec2 = await container.ResolveKeyed<IMetadataReader>(BuildAgentMode.AmazonEC2).ReadMetadata();
            var gce = await container.ResolveKeyed<IMetadataReader>(BuildAgentMode.GoogleGCE).ReadMetadata();

            Assert.Equal(("http://ec2", "ec2-worker"), (ec2.LandedexUrl, ec2.WorkerId));
            Assert.Equal(("http://gce", "gce-worker"), (gce.LandedexUrl, gce.WorkerId));
            // The token fetched from /latest/api/token must be sent back with the user-data
            // request.
            Assert.Contains("GET /latest/user-data token-1", requests);
            // The GCE reader sends "Metadata-Flavor: Google" with its attribute requests.
            Assert.Contains("GET /computeMetadata/v1/instance/attributes/workerId Google", requests);
        }
    }
}
