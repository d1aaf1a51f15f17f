/*
 * Connects the agent to the server's real-time hub and wraps each hub method the agent calls.
 * ConnectAsync reads the worker metadata, builds a connection authorised with the worker id, and
 * starts it through StartConnection, which also loads the job's build context into the context
 * service. Each later method is a single invocation on that connection, so ConnectAsync must
 * finish before any of them is called. When the connection closes, it waits five seconds and runs
 * StartConnection again, which reloads the build context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.SignalR.Client;
using Landedex.BuildAgent.Models;
using Landedex.RemoteConsole;
using Microsoft.Extensions.DependencyInjection;

namespace Landedex.BuildAgent.Service
{
    public class SignalrClientCore : ISignalrClient, IDisposable
    {
        private readonly TimeSpan RECONNECT_INTERVAL = TimeSpan.FromSeconds(5); //5 seconds
        private IBuildContextService _buildContextService;
        private ILogger<SignalrClientCore> _logger;
        /// <summary>
        /// Created by ConnectAsync and reused by every hub call and by reconnects.
        /// </summary>
        private HubConnection hubConnection;
        private IMetadataService _metadataService;

        public SignalrClientCore(IMetadataService metadataService, ILogger<SignalrClientCore> logger, IBuildContextService buildContextService)
        {
            _metadataService = metadataService;
            _logger = logger;
            _buildContextService = buildContextService;
        }

        public async Task ConnectAsync()
        {
            var metadata = await _metadataService.GetWorkerMetadata();

            // Trailing slashes are trimmed from the server address so that exactly one slash
            // precedes BuildAgentHub. The header carries "token " followed by the worker id, and
            // payloads are serialised with Newtonsoft.Json.
            var connection = hubConnection = new HubConnectionBuilder()
                .WithUrl($"{metadata.LandedexUrl.TrimEnd('/')}/BuildAgentHub", options =>
                {
                    options.Headers["Authorization"] = $"token {metadata.WorkerId}";
                })
                .AddNewtonsoftJsonProtocol()
                .Build();

            // On a closed connection, waits RECONNECT_INTERVAL and then starts the same connection
            // object again. A failed start raises no Closed, so it is tried again after the same
            // interval until the client is disposed; one that opened but could not register is
            // stopped, and its Closed tries again.
            hubConnection.Closed += (error =>
            {
                _logger.LogWarning("Host Agent has been disconnected from LandeDex");
                _logger.LogInformation("Host Agent will try to reconnect in {0} seconds.", RECONNECT_INTERVAL.TotalSeconds);

                return Task.Delay(RECONNECT_INTERVAL).ContinueWith(async (t) =>
                {
                    while (connection == hubConnection)
                    {
                        try
                        {
                            await StartConnection();
                            return;
                        }
                        catch
                        {
                            if (connection.State != HubConnectionState.Disconnected)
                            {
                                await connection.StopAsync();
                                return;
                            }
                            await Task.Delay(RECONNECT_INTERVAL);
                        }
                    }
                });
            });

            await StartConnection();
        }
        
        private async Task StartConnection()
        {
            try
            {
                _logger.LogInformation("Connecting to BuildAgentHub...");

                // SignalR client does not seem to time out when connecting repeatedly to the verbose path
                // which can result in an indefinite freeze
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

                // A start cancelled by the 20-second token ends up in the catch below and is
                // rethrown.
                await hubConnection.StartAsync(cts.Token);
                _logger.LogInformation("Connected to BuildAgentHub");

                // Runs on every successful start, so each reconnect fetches the job context again
                // and replaces the one held by the context service.
                await RegisterWorker();
            }
            catch (Exception exc)
            {
                // Only the exception message is logged; the exception itself is rethrown to the
                // caller of ConnectAsync or to the reconnect continuation.
                _logger.LogError("Error connecting Build Agent to LandeDex: {0}", exc.Message);
                throw;
            }
        }

        private async Task RegisterWorker()
        {
            Console.WriteLine("Requesting build job context");
            // The returned context supplies the job id and configuration that RemoteConsole and
            // RemoteTests read through the context service.
            var context = await hubConnection.InvokeAsync<BuildContext>("GetBuildWorkerJob");
            _buildContextService.Set(context);
            Console.WriteLine("Build job loaded: {0}", context.JobId);
        }

        public Task RunJob(string jobId)
        {
            // Like most calls below, this one sends only the other arguments to the hub; the job
            // id argument is not passed on.
            return hubConnection.InvokeAsync("RunJob");
        }

        public Task CompleteJob(string jobId, string status)
        {
            return hubConnection.InvokeAsync("CompleteJob", status);
        }

        public Task CompleteJobWithSnapshot(string jobId, string status, string vmSnapshotName)
        {
            return hubConnection.InvokeAsync("CompleteJobWithSnapshot", status, vmSnapshotName);
        }

        public Task ConsoleWrite(string jobId, JobWriteConsoleEventArgs args)
        {
            return hubConnection.InvokeAsync("WriteConsole", args);
        }

        public Task UpdateBuildDetails(string jobId, UpdateBuildDetailsRequest request)
        {
            return hubConnection.InvokeAsync("UpdateBuildDetails", request);
        }

        /// <summary>
        /// Resolves to the boolean the hub method returns.
        /// </summary>
        public Task<bool> StartEnvironmentDeployment(string jobId, string environmentName, DeploymentSettingsModel settings)
        {
            return hubConnection.InvokeAsync<bool>("StartEnvironmentDeployment", environmentName, settings);
        }

        public Task AddMessage(string jobId, string message, string category, string details)
        {
            // Unlike most calls, this one puts the job id into the payload; the message is stamped
            // with the agent's UTC time.
            return hubConnection.InvokeAsync("AddMessage", new BuildJobMessageAddedEventArgs
            {
                JobId = jobId,
                Message = new JobMessageModel
                {
                    Category = category,
                    Message = message,
                    Details = details,
                    Created = DateTime.UtcNow
                }
            });
        }

        public Task AddCompilationMessage(string jobId, string message, string category, string details, string fileName, int? line, int? column, string projectName, string projectFileName)
        {
            // File, line, column and project details are sent as given, with line and column
            // allowed to be null.
            return hubConnection.InvokeAsync("AddCompilationMessage", new BuildJobCompilationMessageAddedEventArgs
            {
                JobId = jobId,
                Message = new BuildJobCompilationMessageModel
                {
                    Category = category,
                    Message = message,
                    Details = details,
                    FileName = fileName,
                    Line = line,
                    Column = column,
                    ProjectName = projectName,
                    ProjectFileName = projectFileName,
                    Created = DateTime.UtcNow
                }
            });
        }

        public Task PushLogEventsBatch(string jobId, string[] serializedEvents)
        {
            // Carries the JSON strings built by RemoteTests unchanged.
            return hubConnection.InvokeAsync("PushLogEventsBatch", serializedEvents);
        }

        public Task<string> AddArtifact(string jobId, string fileName, string name, string type, string storageType, long size)
        {
            // Resolves to the string the hub returns for the new artifact.
            return hubConnection.InvokeAsync<string>("AddArtifact", new AddArtifactRequest
            {
                FileName = fileName,
                Name = name,
                Type = type,
                StorageType = storageType,
                Size = size
            });
        }

        public Task UpdateArtifact(string jobId, string fileName, long size)
        {
            return hubConnection.InvokeAsync("UpdateArtifact", new UpdateArtifactRequest
            {
                FileName = fileName,
                Size = size
            });
        }

        public Task<System.Collections.Generic.IList<ArtifactModel>> GetDownloadableArtifacts(string jobId, int leaseMinutes)
        {
            // The lease length in minutes is passed through to the hub.
            return hubConnection.InvokeAsync<System.Collections.Generic.IList<ArtifactModel>>("GetDownloadableArtifacts", leaseMinutes);
        }

        public Task<System.Collections.Generic.IList<BuildCacheItem>> GetBuildCacheItems(string jobId)
        {
            return hubConnection.InvokeAsync<System.Collections.Generic.IList<BuildCacheItem>>("GetBuildCacheItems");
        }

        public Task<string> GetBuildCacheItemUploadUrl(string jobId, BuildCacheItem buildCacheItem)
        {
            return hubConnection.InvokeAsync<string>("GetBuildCacheItemUploadUrl", buildCacheItem);
        }

        public void Dispose()
        {
            Console.WriteLine("Disposing SignalR client");

            // Only a connection created by ConnectAsync is disposed, and DisposeAsync is started
            // without waiting for it to finish. The connection is no longer the client's, so its
            // Closed does not restart it.
            var connection = hubConnection;
            hubConnection = null;
            if (connection != null)
                connection.DisposeAsync();
        }
    }
}
