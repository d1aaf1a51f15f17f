/*
 * Integration tests that register one cloud of a given type with the StandInServer and submit a
 * job. They then wait for the job to finish and for the cloud's workers to be Ready again, reading
 * worker rows directly from the host agent's database. All tests share HostAgentFixture through
 * the "host agent" collection, so each uses its own cloud id, 41 to 45, and its own folders under
 * DataDir. The container and VM tests use command-line programs that keep their state under
 * StubsState, and check that the container or cloned VM is gone afterwards. The Hyper-V tests play
 * the guest by hand through HyperVUtility.KvpFake's items.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.HostAgent;
using Landedex.HostAgent.Data;
using Landedex.HostAgent.HyperV;
using Landedex.Tests.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Landedex.Tests.HostAgent
{
    /// <summary>
    /// Each kind of VM and container cloud running a job with the build agent, on the
    /// command-line stand-ins of stubs/ (Hyper-V in the host agent's own simulation).
    /// </summary>
    [Collection("host agent")]
    public class CloudTests
    {
        /// <summary>
        /// Shared by every test in the collection. Server is read through it each time because the
        /// fixture can replace the server.
        /// </summary>
        private readonly HostAgentFixture _fixture;
        private StandInServer Server => _fixture.Server;
        /// <summary>
        /// The folder holding the build agent program, given to the container cloud as agentPath.
        /// </summary>
        private static string AgentFolder => Path.GetDirectoryName(BuildAgentProcess.AgentPath);

        public CloudTests(HostAgentFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Registers the cloud, creates a repository for it and submits a job whose script echoes
        /// LANDEDEX_BUILD_AGENT_MODE and prints readme.txt. It first waits up to 90 seconds for
        /// success or failed, so a failed job also ends the wait and is caught by the caller's
        /// assertion. It then waits up to 60 seconds for all of the cloud's workers to be Ready
        /// before reading the job again.
        /// </summary>
        private async Task<JObject> RunJob(int cloudId, string type, object settings)
        {
            await Server.Send(HttpMethod.Post, "/api/clouds", new { buildCloudId = cloudId, name = type, cloudType = type, settings });
            var repository = BuildAgentProcess.CreateRepository(Path.Combine(_fixture.DataDir, "repo" + cloudId));
            var job = await Server.SubmitJob(new
            {
                cloudId,
                job = new { jobName = type + " job", jobTimeout = 5 },
                context = new
                {
                    jobId = "cloud-job-" + cloudId,
                    projectSlug = "cloud-" + cloudId + "-" + System.Guid.NewGuid().ToString("N"),
                    repositoryUrl = repository,
                    jobConfiguration = new { buildMode = "script", buildScripts = new[] { new { script = "echo \"built by $LANDEDEX_BUILD_AGENT_MODE\"; cat readme.txt" } } }
                }
            });
            var jobId = (string)job["jobId"];
            // The is-or pattern accepts either final status, so the wait ends as soon as the job
            // is no longer running.
            await StandInServer.Eventually(async () => (await Server.GetJob(jobId)).Value<string>("status") is "success" or "failed", 90, type + " job");
            await StandInServer.Eventually(() => Task.FromResult(Rows(cloudId).All(w => w.Status == WorkerStatus.Ready)), 60, type + " worker back to ready");
            return await Server.GetJob(jobId);
        }

        /// <summary>
        /// A new context per call, so each poll reads the rows as they are now.
        /// </summary>
        private static WorkerMetadataBase[] Rows(int cloudId)
        {
            using var db = new HostAgentContext();
            return db.Workers.Where(w => w.CloudId == cloudId).ToArray();
        }

        /// <summary>
        /// A VM template whose guest starts the build agent, with a home folder of the test's.
        /// </summary>
        private string Template(string folder, string boot)
        {
            // Writes boot.sh, which sets HOME to a shared guest-home folder under DataDir and then
            // runs the given boot line. The folder is returned so callers can add files to it.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "boot.sh"), $"export HOME='{Path.Combine(_fixture.DataDir, "guest-home")}'\n" + boot);
            return folder;
        }

        [Fact]
        public async Task DockerCloudRunsTheJobInAContainerAndRemovesIt()
        {
            // One worker gives one row, which the ContainerId check relies on through Single.
            var job = await RunJob(41, "Docker", new { workers = 1, agentPath = AgentFolder, images = new[] { new { name = "linux", path = "ubuntu:24.04" } } });

            Assert.Equal("success", job.Value<string>("status"));
            Assert.Contains("built by Docker", job.Value<string>("console"));
            // After the job, no container folder may remain under StubsState/docker, and the row's
            // ContainerId must be cleared.
            Assert.Empty(Directory.GetDirectories(Path.Combine(_fixture.StubsState, "docker")));
            Assert.Null(((DockerWorkerMetadata)Rows(41).Single()).ContainerId);
        }

        [Fact]
        public async Task ParallelsCloudRunsTheJobInAClonedVmAndDeletesIt()
        {
            // The escaped "$VM_DIR" stays literal here and is expanded by the guest's shell when
            // boot.sh runs, pointing the agent at its VM settings file.
            Template(Path.Combine(_fixture.StubsState, "parallels", "templates", "macos"),
                $"exec dotnet '{BuildAgentProcess.AgentPath}' --LandeDex:Mode=HostedAgent --LandeDex:VmSettingsFile=\"$VM_DIR/vm-settings.json\"\n");

            var job = await RunJob(42, "Parallels", new { workers = 1, images = new[] { new { name = "macos", path = "macos", osType = "macOS" } } });

            Assert.Equal("success", job.Value<string>("status"));
            // In this mode the echo prints nothing after "built by ", and the next line of the
            // console comes from readme.txt.
            Assert.Contains("built by \nsecond", job.Value<string>("console"));
            Assert.Empty(Directory.GetDirectories(Path.Combine(_fixture.StubsState, "parallels", "vms")));
        }

        [Fact]
        public async Task VMwareCloudRunsTheJobInAClonedVmAndDeletesIt()
        {
            var images = Path.Combine(_fixture.DataDir, "vmware-images");
            // Template returns the folder, so an empty ubuntu.vmx is written next to boot.sh.
            File.WriteAllText(Path.Combine(Template(Path.Combine(images, "ubuntu"), $"exec dotnet '{BuildAgentProcess.AgentPath}' --LandeDex:Mode=VSphere\n"), "ubuntu.vmx"), "");
            var workers = Path.Combine(_fixture.DataDir, "vmware-workers");

            var job = await RunJob(43, "VMware", new { workers = 1, imagesDirectory = images, workersDirectory = workers, images = new[] { new { name = "ubuntu", path = "ubuntu/base" } } });

            Assert.Equal("success", job.Value<string>("status"));
            Assert.Contains("built by \nsecond", job.Value<string>("console"));
            // Cloned VMs live under workersDirectory, so an empty folder means the clone was
            // deleted.
            Assert.Empty(Directory.GetDirectories(workers));
        }

        [Fact]
        public async Task SimulatedHyperVWorkerTakesItsJobThroughKvpAndIsRecycled()
        {
            // The images folder is created first and passed in the nested hyperV settings. Its
            // snapshot subfolder is used at the end of the test.
            var images = Directory.CreateDirectory(Path.Combine(_fixture.DataDir, "hyperv-images")).FullName;
            await Server.Send(HttpMethod.Post, "/api/clouds", new
            {
                buildCloudId = 44, name = "hyperv", cloudType = "HyperV",
                settings = new
                {
                    workers = 1,
                    images = new[] { new { name = "windows", path = "windows.vhdx", osType = "Windows" } },
                    hyperV = new { images = new { directory = images }, vmConfiguration = new { workersDirectory = Path.Combine(_fixture.DataDir, "hyperv-workers") } }
                }
            });
            // The job is submitted only once a worker is Ready; Eventually's default timeout
            // applies.
            await StandInServer.Eventually(() => Task.FromResult(Rows(44).Any(w => w.Status == WorkerStatus.Ready)), what: "ready Hyper-V worker");
            var job = await Server.SubmitJob(new { cloudId = 44, job = new { jobName = "hyperv", jobTimeout = 5 }, context = new { jobId = "hyperv-job", projectSlug = "hyperv", repositoryUrl = BuildAgentProcess.CreateRepository(Path.Combine(_fixture.DataDir, "repo44")) } });
            // The cloud has one worker, and its name is the key for its KVP items.
            var vm = Rows(44).Single().WorkerName;

            // The guest: it sees the server's URL, says it started, and takes the job it is given.
            await StandInServer.Eventually(() => Task.FromResult(HyperVUtility.KvpFake.GetVMAddedKVPItems(vm).ContainsKey("LandedexUrl")), what: "KVP LandedexUrl");
            Assert.Equal(Server.Url, HyperVUtility.KvpFake.GetVMAddedKVPItems(vm)["LandedexUrl"]);
            HyperVUtility.KvpFake.AddKvpItems(vm, new Dictionary<string, string> { ["WorkerStarted"] = "true" });
            await StandInServer.Eventually(() => Task.FromResult(HyperVUtility.KvpFake.GetVMAddedKVPItems(vm).GetValueOrDefault("StartJob") == "true"), what: "KVP StartJob");
            Assert.Equal((string)job["workerId"], HyperVUtility.KvpFake.GetVMAddedKVPItems(vm)["WorkerId"]);

            // Runs the build agent as the guest would, with the job's worker id and its own home
            // folder. The output serves as the failure message.
            var (exitCode, output) = await BuildAgentProcess.Run(Server.Url, (string)job["workerId"], Path.Combine(_fixture.DataDir, "hyperv-home"));
            Assert.True(exitCode == 0, output);

            // After the job, the worker must be recycled back to Ready within 60 seconds.
            await StandInServer.Eventually(() => Task.FromResult(Rows(44).Single().Status == WorkerStatus.Ready), 60, "recycled Hyper-V worker");
            var done = await Server.GetJob("hyperv-job");
            Assert.Equal("success", done.Value<string>("status"));
            // Exactly one performance counter entry must be recorded for the job.
            Assert.Single(done["performanceCounters"]);

            // Snapshots exported to the images folder are deleted on the server's word.
            Directory.CreateDirectory(Path.Combine(images, "snapshot-1"));
            // The folder is created before the request, so its removal shows the host agent acted
            // on the delete.
            await Server.Send(HttpMethod.Delete, "/api/clouds/44/snapshots/snapshot-1");
            await StandInServer.Eventually(() => Task.FromResult(!Directory.Exists(Path.Combine(images, "snapshot-1"))), what: "deleted snapshot");
        }

        [Fact]
        public async Task PreheatedHyperVWorkerIsRecreatedWithTheJobsWorkerConfig()
        {
            // preheated is true, so the worker is made before any job and must be recreated when a
            // job asks for a different configuration.
            await Server.Send(HttpMethod.Post, "/api/clouds", new
            {
                buildCloudId = 45, name = "hyperv-preheated", cloudType = "HyperV",
                settings = new
                {
                    workers = 1, preheated = true,
                    images = new[] { new { name = "windows", path = "windows.vhdx", osType = "Windows" } },
                    hyperV = new { images = new { directory = _fixture.DataDir }, vmConfiguration = new { workersDirectory = Path.Combine(_fixture.DataDir, "hyperv-workers-45") } }
                }
            });
            // The worker stays in Creating until the guest reports WorkerStarted, which the test
            // then sends itself.
            await StandInServer.Eventually(() => Task.FromResult(Rows(45).Any(w => w.Status == WorkerStatus.Creating)), what: "created Hyper-V worker");
            HyperVUtility.KvpFake.AddKvpItems(Rows(45).Single().WorkerName, new Dictionary<string, string> { ["WorkerStarted"] = "true" });
            await StandInServer.Eventually(() => Task.FromResult(Rows(45).Single().Status == WorkerStatus.Ready), what: "ready Hyper-V worker");

            // Written as in the documented format, with spaces around '='.
            await Server.SubmitJob(new { cloudId = 45, job = new { jobName = "custom", jobTimeout = 5, workerConfig = "CpuCount = 4" }, context = new { jobId = "hyperv-config-job", projectSlug = "hyperv-config" } });

            // The row's CpuCount reaching 4 shows the ready worker was replaced using the job's
            // workerConfig, spaces around '=' included.
            await StandInServer.Eventually(() => Task.FromResult(((HypervWorkerMetadata)Rows(45).Single()).CpuCount == 4), what: "worker recreated with 4 CPUs");
            // Deleting the cloud cleans up without waiting for its rows to go.
            await Server.Send(HttpMethod.Delete, "/api/clouds/45");
        }
    }
}
