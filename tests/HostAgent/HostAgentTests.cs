/*
 * Integration tests of how the host agent handles clouds and workers against the StandInServer.
 * They mostly use the Process cloud type, whose agent is the fixture's AgentScript: a script that
 * prints its mode, server URL and worker id and then sleeps for 30 seconds. All tests share one
 * host agent through the "host agent" collection, so each uses its own cloud id and deletes its
 * cloud at the end. Two tests restart the host agent with prepared state, and one restarts the
 * server. Worker state is read from the host agent's database and polled with
 * StandInServer.Eventually, while the fixture's Errors queue collects logged errors.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Landedex.HostAgent;
using Landedex.HostAgent.Data;
using Landedex.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Landedex.Tests.HostAgent
{
    [Collection("host agent")]
    public class HostAgentTests
    {
        /// <summary>
        /// Shared by every test in the collection; Server is read through it because the fixture
        /// can replace the server.
        /// </summary>
        private readonly HostAgentFixture _fixture;
        private StandInServer Server => _fixture.Server;

        public HostAgentTests(HostAgentFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Posts a cloud whose workers run the fixture's AgentScript, with jobStartTimeout 30.
        /// </summary>
        private Task AddCloud(int id, int workers, string type = "Process") => Server.Send(HttpMethod.Post, "/api/clouds",
            new { buildCloudId = id, name = "cloud" + id, cloudType = type, settings = new { workers, jobStartTimeout = 30, agentPath = _fixture.AgentScript } });

        /// <summary>
        /// Ordered by WorkerName so tests can compare names in sequence, such as process-3-1 before
        /// process-3-2.
        /// </summary>
        private static WorkerMetadataBase[] Rows(int cloudId)
        {
            using var db = new HostAgentContext();
            return db.Workers.Where(w => w.CloudId == cloudId).OrderBy(w => w.WorkerName).ToArray();
        }

        [Fact]
        public async Task StartsWithMigratedDatabaseAndServesWorkersPage()
        {
            using (var db = new HostAgentContext())
            {
                // The database must be fully migrated, with no model change that lacks a
                // migration.
                Assert.Empty(db.Database.GetPendingMigrations());
                Assert.False(db.Database.HasPendingModelChanges());
            }

            await AddCloud(1, 1);
            await StandInServer.Eventually(() => Task.FromResult(Rows(1).Any(w => w.Status == WorkerStatus.Ready)), what: "ready worker");

            // The workers page is served on the fixture's management port and lists worker names
            // of the form process-<cloud>-<n>.
            var page = await new HttpClient().GetStringAsync($"http://localhost:{_fixture.Port}/");
            Assert.Contains("<h1>Workers</h1>", page);
            Assert.Contains("process-1-1", page);
            await Server.Send(HttpMethod.Delete, "/api/clouds/1");
        }

        [Fact]
        public async Task ProcessCloudRunsEachJobInItsOwnAgentAndRecyclesTheWorker()
        {
            await AddCloud(2, 2);
            await StandInServer.Eventually(() => Task.FromResult(Rows(2).Count(w => w.Status == WorkerStatus.Ready) == 2), what: "two ready workers");

            // Two jobs for two Ready workers. Each reply carries the jobId and the workerId the
            // tests read below.
            var first = await Server.SubmitJob(new { cloudId = 2, job = new { jobName = "first", jobTimeout = 5 }, context = new { } });
            var second = await Server.SubmitJob(new { cloudId = 2, job = new { jobName = "second", jobTimeout = 5 }, context = new { } });
            foreach (var job in new[] { first, second })
            {
                // The job's hostConsole must show an agent started for that job's worker id.
                var expected = $"mode=Process url={Server.Url} worker={job["workerId"]}";
                await StandInServer.Eventually(async () => (await Server.GetJob((string)job["jobId"])).Value<string>("hostConsole").Contains(expected), what: expected);
            }
            // The script keeps sleeping, so both workers stay in StartingJob. Two distinct
            // ProcessIds show two separate processes.
            await StandInServer.Eventually(() => Task.FromResult(Rows(2).All(w => w.Status == WorkerStatus.StartingJob)), what: "two workers starting jobs");
            Assert.Equal(2, Rows(2).Select(w => ((ProcessWorkerMetadata)w).ProcessId).Distinct().Count());

            // The server ends the first job: its worker ends the process and is ready again.
            var firstRow = Rows(2).Single(w => w.JobId == (string)first["jobId"]);
            await Server.Send(HttpMethod.Post, $"/api/workers/{first["workerId"]}/decommission");
            await StandInServer.Eventually(() => Task.FromResult(Rows(2).Single(w => w.WorkerName == firstRow.WorkerName).Status == WorkerStatus.Ready), what: "recycled worker");
            // A ProcessId of 0 shows the agent process was ended as part of recycling.
            Assert.Equal(0, ((ProcessWorkerMetadata)Rows(2).Single(w => w.WorkerName == firstRow.WorkerName)).ProcessId);

            await Server.Send(HttpMethod.Delete, "/api/clouds/2");
            // Both the cloud's worker rows and its cloud row must be gone.
            await StandInServer.Eventually(() => Task.FromResult(Rows(2).Length == 0 && new HostAgentContext().Clouds.Find(2) == null), what: "deleted workers and cloud");
        }

        [Fact]
        public async Task CloudUpdateChangesWorkersAndAJobWithNoReadyWorkerIsRescheduled()
        {
            // With zero workers the job can't be placed. After a one-second pause it must still be
            // queued.
            await AddCloud(3, 0);
            var job = await Server.SubmitJob(new { cloudId = 3, job = new { jobName = "waiting", jobTimeout = 5 }, context = new { } });
            await Task.Delay(1000);
            Assert.Equal("queued", (await Server.GetJob((string)job["jobId"])).Value<string>("status"));

            // The job is offered again once the cloud has a worker.
            await Server.Send(HttpMethod.Put, "/api/clouds", new { buildCloudId = 3, name = "cloud3", cloudType = "Process", settings = new { workers = 2, agentPath = _fixture.AgentScript } });
            await StandInServer.Eventually(async () => (await Server.GetJob((string)job["jobId"])).Value<string>("hostConsole").Contains("mode=Process"), what: "rescheduled job");
            // Workers are numbered from 1 within the cloud.
            Assert.Equal(new[] { "process-3-1", "process-3-2" }, Rows(3).Select(w => w.WorkerName));

            // Scaling down to one worker keeps process-3-1 and must log no "Error terminating
            // worker".
            await Server.Send(HttpMethod.Put, "/api/clouds", new { buildCloudId = 3, name = "cloud3", cloudType = "Process", settings = new { workers = 1, agentPath = _fixture.AgentScript } });
            await StandInServer.Eventually(() => Task.FromResult(Rows(3).Length == 1), what: "one worker left");
            Assert.Equal("process-3-1", Rows(3).Single().WorkerName);
            Assert.DoesNotContain(_fixture.Errors, e => e.Contains("Error terminating worker"));
            await Server.Send(HttpMethod.Delete, "/api/clouds/3");
        }

        /// <summary>
        /// A JObject so a test can change its fields or store it directly in the server state.
        /// </summary>
        private JObject ProcessCloud(int id, int workers) => JObject.FromObject(new { buildCloudId = id, name = "cloud" + id, cloudType = "Process", settings = new { workers, agentPath = _fixture.AgentScript } });

        [Fact]
        public async Task RegistrationThatFailedOnceLeavesNoConnectionAndAJobIsAssignedOnce()
        {
            // Settings that are not an object can't be read from the registration answer.
            var broken = ProcessCloud(6, 2);
            // A string where an object is expected, so the host agent can't read the registration
            // answer.
            broken["settings"] = "broken";
            // The cloud is placed in the server state while the host agent is stopped, so the
            // restarted agent meets it at registration.
            await _fixture.RestartHostAgent(() => Server.State.Clouds[6] = broken);
            await StandInServer.Eventually(() => Task.FromResult(_fixture.Errors.Any(e => e.Contains("Cannot connect to LandeDex"))), what: "failed registration");

            // The next attempt registers the cloud, which the server changed without a message.
            Server.State.Clouds[6] = ProcessCloud(6, 2);
            await StandInServer.Eventually(() => Task.FromResult(Rows(6).Count(w => w.Status == WorkerStatus.Ready) == 2), what: "registered cloud");
            // Exactly one connection shows the failed attempt left none behind.
            Assert.Equal(1, (await Server.HostAgents()).Value<int>("connected"));

            var job = await Server.SubmitJob(new { cloudId = 6, job = new { jobName = "once", jobTimeout = 5 }, context = new { } });
            await StandInServer.Eventually(async () => (await Server.GetJob((string)job["jobId"])).Value<string>("hostConsole").Contains("mode=Process"), what: "started job");
            // Two more seconds give a second assignment time to show up before checking that only
            // one row holds the job.
            await Task.Delay(2000);
            Assert.Single(Rows(6), w => w.JobId == (string)job["jobId"]);
            await Server.Send(HttpMethod.Delete, "/api/clouds/6");
        }

        [Fact]
        public async Task StoredCloudOfUnknownTypeDoesNotStopTheOthers()
        {
            // A cloud type the host agent doesn't know, with no settings.
            var unknown = JObject.FromObject(new { buildCloudId = 7, name = "cloud7", cloudType = "Kubernetes" });
            await _fixture.RestartHostAgent(() =>
            {
                using var db = new HostAgentContext();
                // Both clouds are written directly to the database while the host agent is
                // stopped, so they are loaded at startup.
                db.Clouds.Add(new Cloud { CloudId = 7, ConfigurationJson = unknown.ToString() });
                db.Clouds.Add(new Cloud { CloudId = 8, ConfigurationJson = ProcessCloud(8, 1).ToString() });
                db.SaveChanges();
                Server.State.Clouds[7] = unknown;
                Server.State.Clouds[8] = ProcessCloud(8, 1);
            });

            // The known cloud's worker must become Ready and registration must still succeed
            // despite the unknown cloud.
            await StandInServer.Eventually(() => Task.FromResult(Rows(8).Any(w => w.Status == WorkerStatus.Ready)), what: "ready worker of the good cloud");
            await StandInServer.Eventually(async () => (await Server.HostAgents()).Value<int>("connected") == 1, what: "registration");
            await Server.Send(HttpMethod.Delete, "/api/clouds/8");
            await Server.Send(HttpMethod.Delete, "/api/clouds/7");
        }

        [Fact]
        public async Task UpdateToAnUnknownTypeLeavesTheCloudAsItWas()
        {
            await AddCloud(9, 1);
            await StandInServer.Eventually(() => Task.FromResult(Rows(9).Any(w => w.Status == WorkerStatus.Ready)), what: "ready worker");

            // Updates cloud 9 to a type the host agent doesn't know, which must be logged as an
            // error.
            await Server.Send(HttpMethod.Put, "/api/clouds", new { buildCloudId = 9, name = "cloud9", cloudType = "Kubernetes", settings = new { workers = 2 } });
            await StandInServer.Eventually(() => Task.FromResult(_fixture.Errors.Any(e => e.Contains("unknown type 'Kubernetes'"))), what: "unknown type");
            await Task.Delay(1000);
            // The worker list and the stored configuration, still of type Process, must be
            // unchanged.
            Assert.Equal(new[] { "process-9-1" }, Rows(9).Select(w => w.WorkerName));
            Assert.Contains("\"Process\"", new HostAgentContext().Clouds.Find(9).ConfigurationJson);
            await Server.Send(HttpMethod.Delete, "/api/clouds/9");
        }

        [Fact]
        public async Task WaitsGetMessagesSentBeforeOrAfterAndEndWithTheirToken()
        {
            // IAppHost taken from the running host agent's container.
            var appHost = _fixture.Resolve<IAppHost>();

            var waiting = appHost.WorkerDecommissioned("worker-a", CancellationToken.None);
            // A second call for the same worker returns the pending wait itself, not a new one.
            Assert.Same(waiting, appHost.WorkerDecommissioned("worker-a", CancellationToken.None));
            await Server.Send(HttpMethod.Post, "/api/workers/worker-a/decommission");
            // A decommission without a snapshot completes the wait with null.
            Assert.Null(await waiting.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            // A message with nobody waiting is kept for the next wait.
            await Server.Send(HttpMethod.Post, "/api/workers/worker-b/decommission?snapshot=snap1");
            await Task.Delay(2000);
            var kept = appHost.WorkerDecommissioned("worker-b", CancellationToken.None);
            Assert.Equal("snap1", await kept.Task.WaitAsync(TimeSpan.FromSeconds(1)));

            using var cts = new CancellationTokenSource();
            var cancelled = appHost.WorkerJobStarted("worker-c", cts.Token);
            // Cancelling the token cancels that wait. A later call then starts a new, uncompleted
            // wait instead of returning the cancelled one.
            cts.Cancel();
            Assert.True(cancelled.Task.IsCanceled);
            var fresh = appHost.WorkerJobStarted("worker-c", CancellationToken.None);
            Assert.NotSame(cancelled, fresh);
            Assert.False(fresh.Task.IsCompleted);
        }

        [Fact]
        public async Task ReconnectsAndResyncsItsCloudsWhenTheServerComesBack()
        {
            await AddCloud(5, 1);
            await StandInServer.Eventually(() => Task.FromResult(Rows(5).Length == 1), what: "worker of cloud 5");

            // Down for longer than one reconnect attempt, and back with no clouds for this host.
            await _fixture.RestartServer(TimeSpan.FromSeconds(12));
            await StandInServer.Eventually(async () => (await Server.HostAgents()).Value<int>("connected") == 1, 40, "reconnection");
            // After reconnecting, the host agent must drop cloud 5's workers and its stored cloud,
            // since the server no longer lists them.
            await StandInServer.Eventually(() => Task.FromResult(Rows(5).Length == 0 && new HostAgentContext().Clouds.Find(5) == null), what: "cloud 5 removed");
        }
    }
}
