/*
 * Connects the host agent to the server's "hostAgentHub" through the ASP.NET SignalR client,
 * passes server-pushed events to handlers the caller registers, and exposes typed calls back to
 * the hub. Connect builds a fresh HubConnection, wires logging and reconnect logic, registers each
 * hub event on the proxy, then starts the connection. The handler fields are read only when an
 * event fires, so the On* setters may be called before or after Connect. Each outgoing call passes
 * the authorization token from application settings as its first argument. Connect must run before
 * any outgoing call or Disconnect, because the connection and the proxy are both created there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Landedex.AspNet.SignalR.Client.Transports;
using Landedex.Models;
using Landedex.RemoteConsole;
using Landedex.Services;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Microsoft.Extensions.Logging;

using IHubProxy = Microsoft.AspNet.SignalR.Client.IHubProxy;

namespace Landedex.HostAgent.Services
{
    public class HostAgentHubClientNetfx : IHostAgentHubClient
    {
        /// <summary>
        /// Handlers set through the On* methods; each stays null until set, and a later call
        /// replaces the earlier handler instead of adding to it.
        /// </summary>
        private Func<Task> _onConnected = null;
        private Func<Task> _onError = null;
        /// <summary>
        /// The only server-event handler that returns a Task, so the proxy callback can await it.
        /// </summary>
        private Func<int, HostAgentJobRequest, Task> _onAssignJobToCloud = null;
        private Action<BuildCloudConfigurationModel> _onCloudAdded = null;
        private Action<BuildCloudConfigurationModel> _onCloudUpdated = null;
        private Action<BuildCloudConfigurationModel> _onCloudDeleted = null;
        private Action<string> _onDecommissionWorker = null;
        private Action<string, string> _onDecommissionWorkerWithSnapshot = null;
        private Action<int, string> _onDeleteSnapshot = null;
        private Action<string> _onWorkerJobStarted = null;
        private Action<string> _onPingHostAgentCallback = null;

        /// <summary>
        /// Replaced by each Connect and set to null by Disconnect; the Closed handler compares its
        /// captured connection with this field to decide whether to reconnect.
        /// </summary>
        private HubConnection hubConnection;
        private IHubProxy hostAgentHub;

        private readonly ILogger<HostAgentHubClientNetfx> _logger;
        private IApplicationSettings _appSettings;
        /// <summary>
        /// Delay between a Closed event on the current connection and the next Start attempt.
        /// </summary>
        private readonly TimeSpan RECONNECT_INTERVAL = TimeSpan.FromSeconds(10);

        public HostAgentHubClientNetfx(ILogger<HostAgentHubClientNetfx> logger, IApplicationSettings appSettings)
        {
            _logger = logger;
            _appSettings = appSettings;
        }

        /// <summary>
        /// Each call builds a new connection and proxy and stores them in the fields, and the
        /// previous connection's Closed event is then ignored.
        /// </summary>
        public async Task Connect()
        {
            _logger.LogInformation($"Connecting to LandeDex Host Agent Hub: {AppSettings.LandeDexUrl}");

            // The URL is checked only after it has been logged, so a missing value still produces
            // the log line with an empty URL.
            if (AppSettings.LandeDexUrl == null)
            {
                throw new ArgumentNullException(nameof(AppSettings.LandeDexUrl), "LandeDexUrl is not configured.");
            }
            // The local copy is captured by the Closed handler below; once a later Connect or
            // Disconnect changes the field, the old connection's Closed no longer matches and is
            // ignored.
            var connection = hubConnection = new HubConnection(AppSettings.LandeDexUrl);
            // Gives the transport up to 10 seconds to connect before Start gives up on it.
            hubConnection.TransportConnectTimeout = TimeSpan.FromSeconds(10);
            hubConnection.StateChanged += obj =>
            {
                if (obj.NewState == ConnectionState.Connected)
                {
                    _logger.LogInformation("Host Agent connected via '{0}' protocol", hubConnection.Transport.Name);
                }
                else if (obj.NewState == ConnectionState.Connecting)
                {
                    _logger.LogInformation("Host Agent connection is starting");
                }
            };
            hubConnection.Error += ex =>
            {
                _logger.LogError("Host Agent connection error: {0}, {1}", ex.Message, ex.InnerException != null ? ex.InnerException.Message : "");

                // Only this exact message triggers the error handler; other errors are just
                // logged. Wait blocks this event callback until the handler's task finishes.
                if (ex.Message == "Data cannot be sent during WebSocket reconnect")
                {
                    _onError?.Invoke().Wait();
                }
            };
            hubConnection.ConnectionSlow += () =>
            {
                _logger.LogWarning("Host Agent connection is slow");
            };
            hubConnection.Reconnecting += () =>
            {
                _logger.LogWarning("Host Agent reconnecting");
            };
            hubConnection.Reconnected += () =>
            {
                _logger.LogInformation("Host Agent reconnected");
            };
            hubConnection.Closed += () =>
            {
                // A connection that was replaced or disconnected is not restarted.
                if (connection != hubConnection)
                {
                    return;
                }
                _logger.LogWarning("Host Agent has been disconnected from LandeDex");

                _logger.LogInformation("Host Agent will try to reconnect in {0} seconds.", RECONNECT_INTERVAL.TotalSeconds);
                // Reconnection is fire-and-forget: the delay task is discarded, StartConnection
                // logs its own failures, and a failure of the connected handler is logged here. A
                // failed Start may raise Closed again, which schedules another attempt every 10
                // seconds.
                _ = Task.Delay(RECONNECT_INTERVAL)
                    .ContinueWith(async t =>
                    {
                        try
                        {
                            await StartConnection();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError("Error connecting Host Agent to LandeDex: {0}", ex.Message);
                        }
                    });
            };

            // The proxy must be created before Start, since the SignalR client does not allow
            // creating hub proxies once a connection has started.
            hostAgentHub = hubConnection.CreateHubProxy("hostAgentHub");

            hostAgentHub.On<string>("pingHostAgentCallback", pingId =>
            {
                _onPingHostAgentCallback?.Invoke(pingId);
            });

            // The handler field is read when the event arrives, not when it is registered, so a
            // handler set after Connect still receives events.
            hostAgentHub.On<int, HostAgentJobRequest>("assignJobToCloud", async (buildCloudId, job) =>
            {
                // If no handler is set, the event is dropped.
                await (_onAssignJobToCloud?.Invoke(buildCloudId, job) ?? Task.CompletedTask);
            });

            hostAgentHub.On<string>("workerJobStarted", workerId =>
            {
                _onWorkerJobStarted?.Invoke(workerId);
            });

            hostAgentHub.On<string>("decommissionWorker", workerId =>
            {
                _onDecommissionWorker?.Invoke(workerId);
            });

            hostAgentHub.On<string, string>("decommissionWorkerWithSnapshot", (workerId, snapshotName) =>
            {
                _onDecommissionWorkerWithSnapshot?.Invoke(workerId, snapshotName);
            });

            hostAgentHub.On<int, string>("deleteSnapshot", (buildCloudId, snapshotName) =>
            {
                _onDeleteSnapshot?.Invoke(buildCloudId, snapshotName);
            });

            hostAgentHub.On<BuildCloudConfigurationModel>("cloudAdded", cloudConfig =>
            {
                _onCloudAdded?.Invoke(cloudConfig);
            });

            hostAgentHub.On<BuildCloudConfigurationModel>("cloudUpdated", cloudConfig =>
            {
                _onCloudUpdated?.Invoke(cloudConfig);
            });

            hostAgentHub.On<BuildCloudConfigurationModel>("cloudDeleted", cloudConfig =>
            {
                _onCloudDeleted?.Invoke(cloudConfig);
            });

            // Connect does not throw when Start fails, because StartConnection catches and logs
            // that error.
            await StartConnection();
        }

        private async Task StartConnection()
        {
            try
            {
                // Starts with the CoreWebSocketsTransport only, rather than letting the client
                // negotiate among transports.
                await hubConnection.Start(new CoreWebSocketsTransport());
            }
            catch (Exception ex)
            {
                _logger.LogError("Error connecting Host Agent to LandeDex: {0}", ex.Message);
            }

            // The connected handler runs after every attempt, including one whose Start failed,
            // because that exception was caught above; this also applies to each automatic retry
            // from the Closed handler.
            await (_onConnected?.Invoke() ?? Task.CompletedTask);
        }

        /// <summary>
        /// Stop is given up to 20 seconds. This returns a completed task without awaiting anything.
        /// Calling it before Connect dereferences a null connection. Stopping also raises Closed;
        /// the connection is no longer this client's, so that handler does not restart it.
        /// </summary>
        public Task Disconnect()
        {
            var connection = hubConnection;
            // Clearing the field before Stop means the Closed event that Stop raises sees a
            // mismatch and schedules no reconnect.
            hubConnection = null;
            connection.Stop(TimeSpan.FromSeconds(20));

            return Task.CompletedTask;
        }

        public Task SendPing(string pingId, BuildCloudAvailability[] cloudsAvailability)
        {
            // Each call names a server hub method and passes the token first, then the method's
            // own arguments; the returned Task completes when the server responds.
            return hostAgentHub.Invoke("PingLandeDex", GetAuthorizationToken(), pingId, cloudsAvailability);
        }

        public Task AddJobPerformanceCounters(string jobId, BuildJobPerformanceCounterModel perfCounters)
        {
            return hostAgentHub.Invoke("addJobPerformanceCounters", GetAuthorizationToken(), jobId, perfCounters);
        }

        public Task<string> GetJobStatus(string jobId)
        { 
            // The generic Invoke converts the server's return value into the requested type, here
            // a string.
            return hostAgentHub.Invoke<string>("getJobStatus", GetAuthorizationToken(), jobId);
        }

        public Task JobQuotasExceeded(string jobId, HostAgentJobQuotas quotas)
        {
            return hostAgentHub.Invoke("jobQuotasExceeded", GetAuthorizationToken(), jobId, quotas);
        }

        public Task<IList<BuildCloudConfigurationModel>> RegisterHostAgent()
        {
            // Returns the cloud configurations the server sends back on registration.
            return hostAgentHub.Invoke<IList<BuildCloudConfigurationModel>>("registerHostAgent", GetAuthorizationToken());
        }

        public Task ReScheduleJob(string jobId)
        {
            return hostAgentHub.Invoke("ReScheduleJob", GetAuthorizationToken(), jobId);
        }

        public Task UpdateCloudAvailability(BuildCloudAvailability cloudAvailability)
        {
            return hostAgentHub.Invoke("UpdateCloudAvailability", GetAuthorizationToken(), cloudAvailability);
        }

        public Task<BuildJobContextModel> GetBuildJobContext(string workerId)
        {
            return hostAgentHub.Invoke<BuildJobContextModel>("GetBuildJobContext", GetAuthorizationToken(), workerId);
        }

        public Task RunWorkerJob(string jobId)
        {
            return hostAgentHub.Invoke("RunWorkerJob", GetAuthorizationToken(), jobId);
        }

        public Task CompleteWorkerJob(string jobId, string status)
        {
            return hostAgentHub.Invoke("CompleteWorkerJob", GetAuthorizationToken(), jobId, status);
        }

        public Task<BuildStatusModel> GetBuildStatus(string jobId)
        {
            return hostAgentHub.Invoke<BuildStatusModel>("GetBuildStatus", GetAuthorizationToken(), jobId);
        }

        public Task WriteConsole(string workerId, JobWriteConsoleEventArgs args)
        {
            return hostAgentHub.Invoke("WriteConsole", GetAuthorizationToken(), workerId, args);
        }

        /// <summary>
        /// Replaces any earlier connected handler; it is awaited after each Start attempt.
        /// </summary>
        public void OnConnected(Func<Task> handler)
        {
            _onConnected = handler;
        }

        /// <summary>
        /// The error handler is invoked only for the WebSocket-reconnect send error matched in
        /// Connect.
        /// </summary>
        public void OnError(Func<Task> handler)
        {
            _onError = handler;
        }

        /// <summary>
        /// Only this handler is awaited by its hub callback; the Action handlers run synchronously
        /// inside theirs.
        /// </summary>
        public void OnAssignJobToCloud(Func<int, HostAgentJobRequest, Task> handler)
        {
            _onAssignJobToCloud = handler;
        }

        public void OnDecommissionWorker(Action<string> handler)
        {
            _onDecommissionWorker = handler;
        }

        public void OnDecommissionWorkerWithSnapshot(Action<string, string> handler)
        {
            _onDecommissionWorkerWithSnapshot = handler;
        }

        public void OnDeleteSnapshot(Action<int, string> handler)
        {
            _onDeleteSnapshot = handler;
        }

        public void OnWorkerJobStarted(Action<string> handler)
        {
            _onWorkerJobStarted = handler;
        }

        public void OnCloudAdded(Action<BuildCloudConfigurationModel> handler)
        {
            _onCloudAdded = handler;
        }

        public void OnCloudUpdated(Action<BuildCloudConfigurationModel> handler)
        {
            _onCloudUpdated = handler;
        }

        public void OnCloudDeleted(Action<BuildCloudConfigurationModel> handler)
        {
            _onCloudDeleted = handler;
        }

        public void OnPingHostAgentCallback(Action<string> handler)
        {
            _onPingHostAgentCallback = handler;
        }

        private string GetAuthorizationToken()
        {
            // Looked up through the settings on every call; the client keeps no copy of the token.
            return _appSettings.GetSetting("AuthorizationToken");
        }
    }
}
