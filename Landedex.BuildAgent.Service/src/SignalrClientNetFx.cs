/*
 * Connects once to the build agent hub, loads the job's build context into the build context
 * service, then forwards each job operation as a hub call. ConnectAsync has to finish before any
 * other method, because it sets the worker id and the hub proxy that every call goes through; a
 * call made before that fails with a null reference. All calls share the one HubConnection, which
 * restarts itself after a close and is released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Landedex.AspNet.SignalR.Client.Transports;
using Landedex.BuildAgent.Models;
using Landedex.RemoteConsole;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace Landedex.BuildAgent.Service
{
    /// <summary>
    /// The build agent hub on a classic SignalR server ({url}/signalr, hub "buildAgentHub", over
    /// WebSockets only). The worker id is the first argument of every call, as the host agent's
    /// classic client passes its token.
    /// </summary>
    public class SignalrClientNetFx : ISignalrClient, IDisposable
    {
        /// <summary>
        /// Wait between a close and the restart attempt.
        /// </summary>
        private readonly TimeSpan RECONNECT_INTERVAL = TimeSpan.FromSeconds(5);
        private readonly IMetadataService _metadataService;
        private readonly IBuildContextService _buildContextService;
        private readonly ILogger<SignalrClientNetFx> _logger;
        private HubConnection hubConnection;
        private IHubProxy buildAgentHub;
        /// <summary>
        /// Set by ConnectAsync and placed first in every call's argument list.
        /// </summary>
        private string _workerId;

        public SignalrClientNetFx(IMetadataService metadataService, ILogger<SignalrClientNetFx> logger, IBuildContextService buildContextService)
        {
            _metadataService = metadataService;
            _logger = logger;
            _buildContextService = buildContextService;
        }

        public async Task ConnectAsync()
        {
            var metadata = await _metadataService.GetWorkerMetadata();
            _workerId = metadata.WorkerId;

            // A URL that is no absolute URI fails here, before there is a connection to dispose.
            hubConnection = new HubConnection(new Uri(metadata.LandedexUrl).ToString());
            // Allows 20 seconds for the transport to connect before Start fails.
            hubConnection.TransportConnectTimeout = TimeSpan.FromSeconds(20);
            // On every close the same connection is restarted after the interval, so buildAgentHub
            // stays bound to it. The restart is not awaited, and the job context is not requested
            // again.
            hubConnection.Closed += () =>
            {
                _logger.LogWarning("Build Agent has been disconnected from LandeDex; reconnecting in {0} seconds.", RECONNECT_INTERVAL.TotalSeconds);
                _ = Task.Delay(RECONNECT_INTERVAL).ContinueWith(t => hubConnection.Start(new CoreWebSocketsTransport()));
            };
            buildAgentHub = hubConnection.CreateHubProxy("buildAgentHub");

            await hubConnection.Start(new CoreWebSocketsTransport());
            _logger.LogInformation("Connected to BuildAgentHub");

            Console.WriteLine("Requesting build job context");
            // The server picks the context by worker id alone. It is stored before any job call
            // can use it.
            var context = await buildAgentHub.Invoke<BuildContext>("GetBuildWorkerJob", _workerId);
            _buildContextService.Set(context);
            Console.WriteLine("Build job loaded: {0}", context.JobId);
        }

        private Task Invoke(string method, params object[] args) => buildAgentHub.Invoke(method, Arguments(args));

        private Task<T> Invoke<T>(string method, params object[] args) => buildAgentHub.Invoke<T>(method, Arguments(args));

        /// <summary>
        /// Prepends the worker id, so two arguments (status and snapshot name) become three, with
        /// the worker id at index 0.
        /// </summary>
        private object[] Arguments(object[] args)
        {
            var all = new object[args.Length + 1];
            all[0] = _workerId;
            args.CopyTo(all, 1);
            return all;
        }

        /// <summary>
        /// Only the worker id is sent; jobId stays on the agent side.
        /// </summary>
        public Task RunJob(string jobId) => Invoke("RunJob");

        public Task CompleteJob(string jobId, string status) => Invoke("CompleteJob", status);

        public Task CompleteJobWithSnapshot(string jobId, string status, string vmSnapshotName) => Invoke("CompleteJobWithSnapshot", status, vmSnapshotName);

        public Task ConsoleWrite(string jobId, JobWriteConsoleEventArgs args) => Invoke("WriteConsole", args);

        public Task UpdateBuildDetails(string jobId, UpdateBuildDetailsRequest request) => Invoke("UpdateBuildDetails", request);

        public Task<bool> StartEnvironmentDeployment(string jobId, string environmentName, DeploymentSettingsModel settings) =>
            Invoke<bool>("StartEnvironmentDeployment", environmentName, settings);

        /// <summary>
        /// The job id travels inside the event args, and Created is stamped in UTC when the agent
        /// makes the call.
        /// </summary>
        public Task AddMessage(string jobId, string message, string category, string details) =>
            Invoke("AddMessage", new BuildJobMessageAddedEventArgs
            {
                JobId = jobId,
                Message = new JobMessageModel { Category = category, Message = message, Details = details, Created = DateTime.UtcNow }
            });

        public Task AddCompilationMessage(string jobId, string message, string category, string details, string fileName, int? line, int? column, string projectName, string projectFileName) =>
            Invoke("AddCompilationMessage", new BuildJobCompilationMessageAddedEventArgs
            {
                JobId = jobId,
                Message = new BuildJobCompilationMessageModel
                {
                    Category = category, Message = message, Details = details, FileName = fileName, Line = line, Column = column,
                    ProjectName = projectName, ProjectFileName = projectFileName, Created = DateTime.UtcNow
                }
            });

        /// <summary>
        /// The cast keeps the array as one argument. A string[] passed as it is would fill the
        /// params array and send each event as its own argument.
        /// </summary>
        public Task PushLogEventsBatch(string jobId, string[] serializedEvents) => Invoke("PushLogEventsBatch", (object)serializedEvents);

        public Task<string> AddArtifact(string jobId, string fileName, string name, string type, string storageType, long size) =>
            Invoke<string>("AddArtifact", new AddArtifactRequest { FileName = fileName, Name = name, Type = type, StorageType = storageType, Size = size });

        public Task UpdateArtifact(string jobId, string fileName, long size) =>
            Invoke("UpdateArtifact", new UpdateArtifactRequest { FileName = fileName, Size = size });

        public Task<IList<ArtifactModel>> GetDownloadableArtifacts(string jobId, int leaseMinutes) =>
            Invoke<IList<ArtifactModel>>("GetDownloadableArtifacts", leaseMinutes);

        public Task<IList<BuildCacheItem>> GetBuildCacheItems(string jobId) => Invoke<IList<BuildCacheItem>>("GetBuildCacheItems");

        public Task<string> GetBuildCacheItemUploadUrl(string jobId, BuildCacheItem buildCacheItem) =>
            Invoke<string>("GetBuildCacheItemUploadUrl", buildCacheItem);

        public void Dispose()
        {
            // Null when ConnectAsync never ran or threw before the connection was created.
            hubConnection?.Dispose();
        }
    }
}
