/*
 * STAND-IN for the central LandeDex server, which is not part of this project and is not rebuilt.
 * It lets the host agent and the build agent run against it on 127.0.0.1: it answers
 * GET /api/version with a 7.x version, serves the /HostAgentHub and /BuildAgentHub SignalR hubs
 * (JSON protocol read by Newtonsoft clients, dictionary keys kept as sent), keeps jobs, clouds,
 * artifacts and build cache items in memory and on its disk, and offers a small HTTP API (README)
 * to submit and read back jobs, change clouds and command the host agents.
 *
 *   dotnet run --project stubs/LandedexServer -- --urls http://127.0.0.1:5000 [--clouds clouds.json] [--storage DIR]
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Landedex.Stubs.Server
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSingleton(new ServerState(builder.Configuration["clouds"], builder.Configuration["storage"]));
            builder.Services.AddSignalR(o => o.EnableDetailedErrors = true).AddNewtonsoftJsonProtocol(o =>
            {
                // Camel-cased property names, as the clients expect; dictionary keys (variable
                // names) stay as they are.
                o.PayloadSerializerSettings.ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() };
            });

            var app = builder.Build();
            var state = app.Services.GetRequiredService<ServerState>();
            state.HostAgents = app.Services.GetRequiredService<IHubContext<HostAgentHub>>();

            app.MapHub<HostAgentHub>("/HostAgentHub");
            app.MapHub<BuildAgentHub>("/BuildAgentHub");
            app.MapGet("/api/version", () => "7.0.0");

            app.MapPost("/api/jobs", async (HttpRequest request) =>
            {
                var body = await ReadJson(request);
                var job = state.Submit(body["cloudId"]?.Type == JTokenType.Integer ? (int?)body.Value<int>("cloudId") : null,
                    body.Value<string>("workerId"), body["job"] as JObject ?? new JObject(), body["context"] as JObject ?? new JObject());
                return Json(new JObject { ["jobId"] = job.JobId, ["workerId"] = job.WorkerId });
            });
            app.MapGet("/api/jobs/{jobId}", (string jobId) => state.Jobs.TryGetValue(jobId, out var job) ? Json(job.ToJson()) : Results.NotFound());
            app.MapGet("/api/jobs", () => Json(new JArray(state.Jobs.Values.Select(j => j.ToJson()))));

            app.MapGet("/api/clouds", () => Json(new JArray(state.Clouds.Values)));
            app.MapPost("/api/clouds", async (HttpRequest request) => Json(await state.SetCloud(await ReadJson(request), "cloudAdded")));
            app.MapPut("/api/clouds", async (HttpRequest request) => Json(await state.SetCloud(await ReadJson(request), "cloudUpdated")));
            app.MapDelete("/api/clouds/{cloudId:int}", async (int cloudId) =>
            {
                if (!state.Clouds.TryRemove(cloudId, out var cloud)) return Results.NotFound();
                await state.HostAgents.Clients.All.SendAsync("cloudDeleted", cloud);
                return Results.Ok();
            });
            app.MapDelete("/api/clouds/{cloudId:int}/snapshots/{snapshotName}", async (int cloudId, string snapshotName) =>
            {
                await state.HostAgents.Clients.All.SendAsync("deleteSnapshot", cloudId, snapshotName);
                return Results.Ok();
            });
            app.MapPost("/api/workers/{workerId}/decommission", async (string workerId, string snapshot) =>
            {
                if (string.IsNullOrEmpty(snapshot)) await state.HostAgents.Clients.All.SendAsync("decommissionWorker", workerId);
                else await state.HostAgents.Clients.All.SendAsync("decommissionWorkerWithSnapshot", workerId, snapshot);
                return Results.Ok();
            });
            app.MapPost("/api/ping", async () =>
            {
                var pingId = Guid.NewGuid().ToString("N");
                await state.HostAgents.Clients.All.SendAsync("pingHostAgentCallback", pingId);
                return Json(new JObject { ["pingId"] = pingId });
            });
            app.MapGet("/api/hostagents", () => Json(new JObject
            {
                ["connected"] = state.HostAgentConnections,
                ["pings"] = JToken.FromObject(state.Pings),
                ["availability"] = JToken.FromObject(state.Availability)
            }));

            NuGetFeed.Map(app, state);

            // Blob storage behind the artifact and cache URLs the hubs hand out.
            app.MapPut("/storage/{**path}", async (string path, HttpRequest request) =>
            {
                var file = state.StoragePath(path);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var stream = File.Create(file)) await request.Body.CopyToAsync(stream);
                state.Stored(path, new FileInfo(file).Length);
                return Results.Ok();
            });
            app.MapGet("/storage/{**path}", (string path) =>
                File.Exists(state.StoragePath(path)) ? Results.File(state.StoragePath(path), "application/octet-stream") : Results.NotFound());
            app.MapDelete("/storage/{**path}", (string path) =>
            {
                File.Delete(state.StoragePath(path));
                state.CacheItems.TryRemove(path, out _);
                return Results.Ok();
            });

            return app;
        }

        private static async Task<JObject> ReadJson(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body);
            return JObject.Parse(await reader.ReadToEndAsync());
        }

        private static IResult Json(JToken value) => Results.Content(value.ToString(Formatting.Indented), "application/json");

        internal static string BaseUrl(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";
    }

    public class Job
    {
        public string JobId { get; set; }
        public string WorkerId { get; set; }
        public int? CloudId { get; set; }
        public JObject Request { get; set; }
        public JObject Context { get; set; }
        public string Status { get; set; } = "queued";
        public string Snapshot { get; set; }
        public SortedDictionary<int, string> Console { get; } = new SortedDictionary<int, string>();
        public List<JToken> Messages { get; } = new List<JToken>();
        public List<JToken> CompilationMessages { get; } = new List<JToken>();
        public Dictionary<string, JObject> Tests { get; } = new Dictionary<string, JObject>();
        public Dictionary<string, JObject> Artifacts { get; } = new Dictionary<string, JObject>();
        public List<JToken> Details { get; } = new List<JToken>();
        public List<JToken> Deployments { get; } = new List<JToken>();
        public List<JToken> PerformanceCounters { get; } = new List<JToken>();
        public List<JToken> Quotas { get; } = new List<JToken>();
        public List<string> HostConsole { get; } = new List<string>();

        public JObject ToJson()
        {
            lock (this)
            {
                return new JObject
                {
                    ["jobId"] = JobId,
                    ["workerId"] = WorkerId,
                    ["cloudId"] = CloudId,
                    ["status"] = Status,
                    ["snapshot"] = Snapshot,
                    ["console"] = string.Concat(Console.Values),
                    ["hostConsole"] = string.Concat(HostConsole),
                    ["messages"] = new JArray(Messages),
                    ["compilationMessages"] = new JArray(CompilationMessages),
                    ["tests"] = new JArray(Tests.Values),
                    ["artifacts"] = new JArray(Artifacts.Values),
                    ["details"] = new JArray(Details),
                    ["deployments"] = new JArray(Deployments),
                    ["performanceCounters"] = new JArray(PerformanceCounters),
                    ["quotas"] = new JArray(Quotas)
                };
            }
        }
    }

    public class ServerState
    {
        public ConcurrentDictionary<int, JObject> Clouds { get; } = new ConcurrentDictionary<int, JObject>();
        public ConcurrentDictionary<string, Job> Jobs { get; } = new ConcurrentDictionary<string, Job>();
        public ConcurrentDictionary<string, JObject> CacheItems { get; } = new ConcurrentDictionary<string, JObject>();
        public ConcurrentDictionary<string, JObject> PendingCacheItems { get; } = new ConcurrentDictionary<string, JObject>();
        public ConcurrentDictionary<string, JToken> Pings { get; } = new ConcurrentDictionary<string, JToken>();
        public ConcurrentDictionary<int, JToken> Availability { get; } = new ConcurrentDictionary<int, JToken>();
        public IHubContext<HostAgentHub> HostAgents { get; set; }
        public int HostAgentConnections;
        private readonly string _storage;

        public ServerState(string cloudsFile, string storage)
        {
            _storage = storage ?? Path.Combine(Path.GetTempPath(), "landedex-server-" + Guid.NewGuid().ToString("N"));
            if (!string.IsNullOrEmpty(cloudsFile))
            {
                foreach (JObject cloud in JArray.Parse(File.ReadAllText(cloudsFile)))
                {
                    Clouds[cloud.Value<int>("buildCloudId")] = cloud;
                }
            }
        }

        public Job Submit(int? cloudId, string workerId, JObject request, JObject context)
        {
            var job = new Job
            {
                JobId = context.Value<string>("jobId") ?? request.Value<string>("jobId") ?? Guid.NewGuid().ToString("N"),
                WorkerId = workerId ?? request.Value<string>("workerId") ?? Guid.NewGuid().ToString("N"),
                CloudId = cloudId,
                Request = request,
                Context = context
            };
            request["jobId"] = job.JobId;
            request["workerId"] = job.WorkerId;
            context["jobId"] = job.JobId;
            Jobs[job.JobId] = job;
            Offer(job, TimeSpan.Zero);
            return job;
        }

        /// <summary>
        /// Offers a queued job of a cloud to the connected host agents, after the delay.
        /// </summary>
        public void Offer(Job job, TimeSpan delay)
        {
            if (job.CloudId == null) return;
            _ = Task.Run(async () =>
            {
                await Task.Delay(delay);
                if (job.Status == "queued")
                {
                    await HostAgents.Clients.All.SendAsync("assignJobToCloud", job.CloudId.Value, job.Request);
                }
            });
        }

        public Job JobOfWorker(string workerId) => Jobs.Values.FirstOrDefault(j => j.WorkerId == workerId);

        public async Task<JObject> SetCloud(JObject cloud, string message)
        {
            Clouds[cloud.Value<int>("buildCloudId")] = cloud;
            await HostAgents.Clients.All.SendAsync(message, cloud);
            return cloud;
        }

        public string StoragePath(string path) => Path.Combine(_storage, path.Replace("..", "_"));

        /// <summary>
        /// An upload to a cache URL makes the pending cache item real.
        /// </summary>
        public void Stored(string path, long size)
        {
            if (PendingCacheItems.TryRemove(path, out var item))
            {
                item["size"] = size;
                CacheItems[path] = item;
            }
        }
    }

    /// <summary>
    /// The host agents' hub. Every host agent gets every message; a host agent ignores clouds it
    /// does not have.
    /// </summary>
    public class HostAgentHub : Hub
    {
        private readonly ServerState _state;

        public HostAgentHub(ServerState state)
        {
            _state = state;
        }

        public override Task OnConnectedAsync()
        {
            Interlocked.Increment(ref _state.HostAgentConnections);
            return base.OnConnectedAsync();
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            Interlocked.Decrement(ref _state.HostAgentConnections);
            return base.OnDisconnectedAsync(exception);
        }

        public IList<JObject> RegisterHostAgent()
        {
            // Jobs that waited for a host agent are offered again once it has its clouds.
            foreach (var job in _state.Jobs.Values.Where(j => j.Status == "queued"))
            {
                _state.Offer(job, TimeSpan.FromSeconds(3));
            }
            return _state.Clouds.Values.ToList();
        }

        public void PingLandeDex(string pingId, JArray cloudsAvailability) => _state.Pings[pingId] = cloudsAvailability;

        public void UpdateCloudAvailability(JObject cloudAvailability) => _state.Availability[cloudAvailability.Value<int>("buildCloudId")] = cloudAvailability;

        public void AddJobPerformanceCounters(string jobId, JObject counters) => WithJob(jobId, j => j.PerformanceCounters.Add(counters));

        public void JobQuotasExceeded(string jobId, JObject quotas) => WithJob(jobId, j => j.Quotas.Add(quotas));

        public string GetJobStatus(string jobId) => _state.Jobs.TryGetValue(jobId, out var job) ? job.Status : null;

        public void ReScheduleJob(string jobId)
        {
            if (_state.Jobs.TryGetValue(jobId, out var job))
            {
                job.Status = "queued";
                _state.Offer(job, TimeSpan.FromSeconds(5));
            }
        }

        public JObject GetBuildJobContext(string workerId) => _state.JobOfWorker(workerId)?.Context;

        public async Task RunWorkerJob(string jobId)
        {
            if (_state.Jobs.TryGetValue(jobId, out var job))
            {
                job.Status = "running";
                await Clients.All.SendAsync("workerJobStarted", job.WorkerId);
            }
        }

        public async Task CompleteWorkerJob(string jobId, string status)
        {
            if (_state.Jobs.TryGetValue(jobId, out var job))
            {
                job.Status = status;
                await Clients.All.SendAsync("decommissionWorker", job.WorkerId);
            }
        }

        public JObject GetBuildStatus(string jobId) => _state.Jobs.TryGetValue(jobId, out var job) ? new JObject { ["jobId"] = jobId, ["status"] = job.Status } : null;

        public void WriteConsole(string workerId, JObject args)
        {
            var job = _state.JobOfWorker(workerId);
            if (job == null) return;
            lock (job)
            {
                job.HostConsole.AddRange(args["commands"]?.Select(c => c.Value<string>("t")) ?? Enumerable.Empty<string>());
            }
        }

        private void WithJob(string jobId, Action<Job> action)
        {
            if (_state.Jobs.TryGetValue(jobId, out var job)) lock (job) action(job);
        }
    }

    /// <summary>
    /// The build agents' hub. A build agent names no job: its "token workerId" header does.
    /// </summary>
    public class BuildAgentHub : Hub
    {
        private readonly ServerState _state;
        private readonly IHubContext<HostAgentHub> _hostAgents;

        public BuildAgentHub(ServerState state, IHubContext<HostAgentHub> hostAgents)
        {
            _state = state;
            _hostAgents = hostAgents;
        }

        private Job Job
        {
            get
            {
                var header = Context.GetHttpContext()?.Request.Headers["Authorization"].ToString() ?? "";
                var workerId = header.StartsWith("token ") ? header.Substring(6).Trim() : null;
                return _state.JobOfWorker(workerId) ?? throw new HubException("No job for worker " + workerId);
            }
        }

        private string BaseUrl => Program.BaseUrl(Context.GetHttpContext());

        public JObject GetBuildWorkerJob() => Job.Context;

        public async Task RunJob()
        {
            var job = Job;
            job.Status = "running";
            await _hostAgents.Clients.All.SendAsync("workerJobStarted", job.WorkerId);
        }

        public async Task CompleteJob(string status)
        {
            var job = Job;
            job.Status = status;
            await _hostAgents.Clients.All.SendAsync("decommissionWorker", job.WorkerId);
        }

        public async Task CompleteJobWithSnapshot(string status, string vmSnapshotName)
        {
            var job = Job;
            job.Status = status;
            job.Snapshot = vmSnapshotName;
            await _hostAgents.Clients.All.SendAsync("decommissionWorkerWithSnapshot", job.WorkerId, vmSnapshotName);
        }

        public void WriteConsole(JObject args)
        {
            var job = Job;
            lock (job)
            {
                foreach (var command in args["commands"] ?? new JArray())
                {
                    job.Console[command.Value<int>("i")] = command.Value<string>("t");
                }
            }
        }

        public void UpdateBuildDetails(JObject request) => WithJob(j => j.Details.Add(request));

        public bool StartEnvironmentDeployment(string environmentName, JToken settings)
        {
            WithJob(j => j.Deployments.Add(new JObject { ["environmentName"] = environmentName, ["settings"] = settings }));
            return true;
        }

        public void AddMessage(JObject args) => WithJob(j => j.Messages.Add(args["message"]));

        public void AddCompilationMessage(JObject args) => WithJob(j => j.CompilationMessages.Add(args["message"]));

        public void PushLogEventsBatch(string[] serializedEvents)
        {
            WithJob(j =>
            {
                foreach (var e in serializedEvents.Select(JObject.Parse))
                {
                    foreach (JObject test in e["eventData"]?["tests"] ?? new JArray())
                    {
                        var name = test.Value<string>("name") ?? "";
                        if (j.Tests.TryGetValue(name, out var existing)) existing.Merge(test);
                        else j.Tests[name] = test;
                    }
                }
            });
        }

        public string AddArtifact(JObject request)
        {
            var job = Job;
            var fileName = request.Value<string>("fileName");
            var url = $"{BaseUrl}/storage/artifacts/{job.JobId}/{Uri.EscapeDataString(fileName)}";
            request["url"] = url;
            lock (job) job.Artifacts[fileName] = request;
            return url;
        }

        public void UpdateArtifact(JObject request) => WithJob(j =>
        {
            if (j.Artifacts.TryGetValue(request.Value<string>("fileName"), out var artifact)) artifact["size"] = request["size"];
        });

        public IList<JObject> GetDownloadableArtifacts(int leaseMinutes)
        {
            var job = Job;
            lock (job) return job.Artifacts.Values.ToList();
        }

        public IList<JObject> GetBuildCacheItems() => _state.CacheItems.Values.ToList();

        public string GetBuildCacheItemUploadUrl(JObject item)
        {
            var path = $"cache/{item.Value<string>("jobNameHash")}/{item.Value<string>("pathHash")}";
            item["getUrl"] = item["deleteUrl"] = $"{BaseUrl}/storage/{path}";
            _state.PendingCacheItems[path] = item;
            return $"{BaseUrl}/storage/{path}";
        }

        private void WithJob(Action<Job> action)
        {
            var job = Job;
            lock (job) action(job);
        }
    }
}
