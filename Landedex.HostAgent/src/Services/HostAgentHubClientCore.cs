using Landedex.Models;
using Landedex.RemoteConsole;
using Landedex.Services;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.HostAgent.Services {
    /// <summary>
    /// Wraps a SignalR hub connection for the host agent: server-to-agent messages are forwarded to
    /// handlers registered through the On* methods, and agent-to-server calls go through HubInvoke.
    /// </summary>
    public class HostAgentHubClientCore : IHostAgentHubClient {
        #region Fields

        /// <summary>
        /// Each handler slot holds one delegate; registering again replaces the earlier handler. A
        /// message that arrives before its handler is registered is dropped, since the
        /// null-conditional invoke does nothing.
        /// </summary>
        private Func<Task> _onConnected;
        private Func<Task> _onError;
        private Func<int, HostAgentJobRequest, Task> _onAssignJobToCloud;
        private Action<BuildCloudConfigurationModel> _onCloudAdded;
        private Action<BuildCloudConfigurationModel> _onCloudUpdated;
        private Action<BuildCloudConfigurationModel> _onCloudDeleted;
        private Action<string> _onDecommissionWorker;
        private Action<string, string> _onDecommissionWorkerWithSnapshot;
        private Action<int, string> _onDeleteSnapshot;
        private Action<string> _onWorkerJobStarted;
        private Action<string> _onPingHostAgentCallback;

        private HubConnection hubConnection;

        private readonly Microsoft.Extensions.Logging.ILogger<HostAgentHubClientCore> _logger;
        private IApplicationSettings _appSettings;

        #endregion

        #region Properties

        private readonly TimeSpan RECONNECT_INTERVAL = TimeSpan.FromSeconds(10);

        #endregion

        #region Constructor

        public HostAgentHubClientCore(
            Microsoft.Extensions.Logging.ILogger<HostAgentHubClientCore> logger,
            IApplicationSettings appSettings) {
            _logger = logger;
            _appSettings = appSettings;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Connect to the SignalR hub.
        /// </summary>
        /// <returns>A task that represents the operation</returns>
        public async Task Connect() {
            // The URL is read from the static AppSettings, not the injected _appSettings, while
            // the token below comes from the injected instance.
            string connectionUrl = AppSettings.LandeDexUrl ?? throw new ArgumentNullException(nameof(AppSettings.LandeDexUrl), "LandeDexUrl is not configured.");

            // Connect builds a new HubConnection each time it is called and registers every
            // handler on that connection; the connection of an earlier attempt is disposed, so
            // each message is handled once.
            var earlier = hubConnection;
            var connection = hubConnection = new HubConnectionBuilder()
                .WithUrl(connectionUrl.TrimEnd('/') + "/HostAgentHub", options => {
                    // The header value is formed when the connection is built, so a token changed
                    // later in settings is not picked up until Connect runs again.
                    options.Headers["Authorization"] = string.Format("token {0}", _appSettings.GetSetting("AuthorizationToken"));
                })
                .AddNewtonsoftJsonProtocol()
                .Build();
            if (earlier != null) {
                await earlier.DisposeAsync();
            }

            // No automatic reconnect is configured on the builder, so this handler is what
            // restarts the connection after every close, retrying on the same HubConnection with
            // its handlers already registered.
            hubConnection.Closed += error => {
                // A connection that was replaced or disconnected is not restarted.
                if (connection != hubConnection) {
                    return Task.CompletedTask;
                }
                _logger.LogWarning("Host Agent has been disconnected from LandeDex");
                _logger.LogInformation("Host Agent will try to reconnect in {0} seconds.", RECONNECT_INTERVAL.TotalSeconds);

                // The returned task completes when the delay finishes, before the restart has run,
                // so the connection is not held up. A failed restart is tried again after the same
                // interval, since Closed is not raised for a connection that never opened. One that
                // opened but whose handler failed is stopped, and its Closed tries again.
                return Task.Delay(RECONNECT_INTERVAL).ContinueWith(async t => {
                    while (connection == hubConnection) {
                        try {
                            await StartConnection();
                            return;
                        }
                        catch {
                            if (connection.State != HubConnectionState.Disconnected) {
                                await connection.StopAsync();
                                return;
                            }
                            await Task.Delay(RECONNECT_INTERVAL);
                        }
                    }
                });
            };


            hubConnection.On<string>("pingHostAgentCallback", pingId => {
                _onPingHostAgentCallback?.Invoke(pingId);
            });

            // The job handler is awaited, so the task SignalR sees for this message lasts until
            // assignment handling finishes. When no handler is set, it completes at once.
            hubConnection.On<int, HostAgentJobRequest>("assignJobToCloud", async (buildCloudId, job) => {
                await (_onAssignJobToCloud?.Invoke(buildCloudId, job) ?? Task.CompletedTask);
            });

            hubConnection.On<string>("workerJobStarted", workerId => {
                _onWorkerJobStarted?.Invoke(workerId);
            });

            hubConnection.On<string>("decommissionWorker", workerId => {
                _onDecommissionWorker?.Invoke(workerId);
            });

            hubConnection.On<string, string>("decommissionWorkerWithSnapshot", (workerId, snapshotName) => {
                _onDecommissionWorkerWithSnapshot?.Invoke(workerId, snapshotName);
            });

            hubConnection.On<int, string>("deleteSnapshot", (buildCloudId, snapshotName) => {
                _onDeleteSnapshot?.Invoke(buildCloudId, snapshotName);
            });

            hubConnection.On<BuildCloudConfigurationModel>("cloudAdded", cloudConfig => {
                _onCloudAdded?.Invoke(cloudConfig);
            });

            hubConnection.On<BuildCloudConfigurationModel>("cloudUpdated", cloudConfig => {
                _onCloudUpdated?.Invoke(cloudConfig);
            });

            hubConnection.On<BuildCloudConfigurationModel>("cloudDeleted", cloudConfig => {
                _onCloudDeleted?.Invoke(cloudConfig);
            });


            // Every handler is registered before the connection starts, so no message received
            // right after the handshake is missed.
            await StartConnection();
        }

        /// <summary>
        /// Starting connection with SignalR. 
        /// You are probably looking for Connect method instead.
        /// </summary>
        /// <returns>A task that represents the operation</returns>
        private async Task StartConnection() {
            try {
                _logger.LogInformation("Connecting to HostAgentHub...");
                // Start is cancelled if it has not finished within 20 seconds.
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                await hubConnection.StartAsync(cts.Token);

                _logger.LogInformation("Connected to HostAgentHub");
            }
            catch (Exception e) {
                _logger.LogError("Error connecting Host Agent to LandeDex: {0}", e.Message);
                // The exception is rethrown after logging, so Connect's caller sees the failure.
                // _onConnected runs only after a start succeeds.
                throw;
            }


            // This runs after both the first connect and every reconnect started from Closed, so
            // the handler has to handle being called repeatedly.
            await (_onConnected?.Invoke() ?? Task.CompletedTask);
        }

        /// <summary>
        /// Disconnect from the SignalR hub
        /// </summary>
        /// <returns>A task that represents the operation</returns>
        public Task Disconnect() {
            // Stopping also raises Closed; the connection is no longer this client's, so that
            // handler does not restart it.
            var connection = hubConnection;
            hubConnection = null;
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            return connection.StopAsync(cts.Token);
        }

        /// <summary>
        /// Adds performance counters data to the job 
        /// </summary>
        /// <param name="jobId">jobId</param>
        /// <param name="perfCounters">perf counters</param>
        /// <returns>A task that represents the operation</returns>
        public Task AddJobPerformanceCounters(string jobId, BuildJobPerformanceCounterModel perfCounters) {
            return HubInvoke("AddJobPerformanceCounters", jobId, perfCounters);
        }

        /// <summary>
        /// Returns the status for the job
        /// </summary>
        /// <param name="jobId">The job id</param>
        /// <returns>A string that represents the status for the job</returns>
        public Task<string> GetJobStatus(string jobId) {
            return HubInvoke<string>("GetJobStatus", jobId);
        }

        /// <summary>
        /// Notifies LandeDex that the job's quotas have been exceeded.
        /// </summary>
        /// <param name="jobId">The job id</param>
        /// <param name="quotas">The quotas</param>
        /// <returns>A task that represents the operation</returns>
        public Task JobQuotasExceeded(string jobId, HostAgentJobQuotas quotas) {
            return HubInvoke("JobQuotasExceeded", jobId, quotas);
        }

        /// <summary>
        /// Send ping to LandeDex
        /// </summary>
        /// <param name="pingId">The ping id</param>
        /// <param name="cloudsAvailability">The cloud availability</param>
        /// <returns>A task that represents the operation</returns>
        public Task SendPing(string pingId, BuildCloudAvailability[] cloudsAvailability) {
            return HubInvoke("PingLandeDex", pingId, cloudsAvailability);
        }

        /// <summary>
        /// Registres the Host Agent in LandeDex
        /// </summary>
        /// <returns>A task that returns list of build cloud configuration</returns>
        public Task<IList<BuildCloudConfigurationModel>> RegisterHostAgent() {
            return HubInvoke<IList<BuildCloudConfigurationModel>>("RegisterHostAgent");
        }

        /// <summary>
        /// Schedules the job again
        /// </summary>
        /// <param name="jobId">The job id</param>
        /// <returns>A task that represents the operation</returns>
        public Task ReScheduleJob(string jobId) {
            return HubInvoke("ReScheduleJob", jobId);
        }

        /// <summary>
        /// Updates the Let LandeDex know how many instances capacity the cloud has left.
        /// </summary>
        /// <param name="cloudAvailability">The cloud availability</param>
        /// <returns>A task that represents the operation</returns>
        public Task UpdateCloudAvailability(BuildCloudAvailability cloudAvailability) {
            return HubInvoke("UpdateCloudAvailability", cloudAvailability);
        }

        /// <summary>
        /// Returns the job context.
        /// </summary>
        /// <param name="workerId">The worker id</param>
        /// <returns>A task that represents the operation</returns> 
        public Task<BuildJobContextModel> GetBuildJobContext(string workerId) {
            return HubInvoke<BuildJobContextModel>("GetBuildJobContext", workerId);
        }

        /// <summary>
        /// Runs the job.
        /// </summary>
        /// <param name="jobId">The job id</param> 
        /// <returns>A task that represents the operation</returns>
        public Task RunWorkerJob(string jobId) {
            return HubInvoke("RunWorkerJob", jobId);
        }

        /// <summary>
        /// Completes the job.
        /// </summary>
        /// <param name="jobId">The job id</param> 
        /// <returns>A task that represents the operation</returns>
        public Task CompleteWorkerJob(string jobId, string status) {
            return HubInvoke("CompleteWorkerJob", jobId, status);
        }

        /// <summary>
        /// Returns the build status
        /// </summary>
        /// <param name="jobId">The job id</param>
        /// <returns>A task that represents the operation</returns>
        public Task<BuildStatusModel> GetBuildStatus(string jobId) {
            return HubInvoke<BuildStatusModel>("GetBuildStatus", jobId);
        }

        /// <summary>
        /// Writes the console data
        /// </summary>
        /// <param name="args">The console data</param>
        /// <returns>A task that represents the operation</returns>
        public Task WriteConsole(string workerId, JobWriteConsoleEventArgs args) {
            return HubInvoke("WriteConsole", workerId, args);
        }



        /// <summary>
        /// Because the invoke is awaited, every failure is logged here. Unlike the generic
        /// overload, a matching error here is swallowed after _onError runs.
        /// </summary>
        public async Task HubInvoke(string methodName, params object[] args) {
            try {
                await hubConnection.InvokeCoreAsync(methodName, args);
            }
            catch (Exception e) {
                _logger.LogError("Error calling '{0}': {1}", methodName, e.Message);
                // Data cannot be sent during WebSocket reconnect
                if (e.Message == "Data cannot be sent during WebSocket reconnect") {
                    await (_onError?.Invoke() ?? Task.CompletedTask);
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Because the invoke is awaited, every failure is logged here. After _onError runs, the
        /// exception is still rethrown, so the caller gets it whichever way it is handled.
        /// </summary>
        public async Task<T> HubInvoke<T>(string methodName, params object[] args) {
            try {
                return await hubConnection.InvokeCoreAsync<T>(methodName, args);
            }
            catch (Exception e) {
                _logger.LogError("Error calling '{0}': {1}", methodName, e.Message);
                // Data cannot be sent during WebSocket reconnect
                if (e.Message == "Data cannot be sent during WebSocket reconnect") {
                    await (_onError?.Invoke() ?? Task.CompletedTask);
                }
                throw;
            }
        }

        #endregion

        #region Events = On[EventName] handler

        /// <summary>
        /// The setters do no locking, and the fields are read on SignalR callback threads, so
        /// handlers are best registered before Connect.
        /// </summary>
        public void OnConnected(Func<Task> handler) {
            _onConnected = handler;
        }
        public void OnError(Func<Task> handler) {
            _onError = handler;
        }

        public void OnAssignJobToCloud(Func<int, HostAgentJobRequest, Task> handler) {
            _onAssignJobToCloud = handler;
        }

        public void OnDecommissionWorker(Action<string> handler) {
            _onDecommissionWorker = handler;
        }

        public void OnDecommissionWorkerWithSnapshot(Action<string, string> handler) {
            _onDecommissionWorkerWithSnapshot = handler;
        }

        public void OnDeleteSnapshot(Action<int, string> handler) {
            _onDeleteSnapshot = handler;
        }

        public void OnWorkerJobStarted(Action<string> handler) {
            _onWorkerJobStarted = handler;
        }

        public void OnCloudAdded(Action<BuildCloudConfigurationModel> handler) {
            _onCloudAdded = handler;
        }

        public void OnCloudUpdated(Action<BuildCloudConfigurationModel> handler) {
            _onCloudUpdated = handler;
        }

        public void OnCloudDeleted(Action<BuildCloudConfigurationModel> handler) {
            _onCloudDeleted = handler;
        }

        public void OnPingHostAgentCallback(Action<string> handler) {
            _onPingHostAgentCallback = handler;
        }
        #endregion
    }
}
