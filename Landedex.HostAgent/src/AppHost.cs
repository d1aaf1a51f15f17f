using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Landedex.HostAgent.Services;
using Landedex.Models;
using Landedex.RemoteConsole;
using Microsoft.Extensions.Logging;

namespace Landedex.HostAgent
{
    /// <summary>
    /// Keeps the host's clouds, connects to the server and turns its messages into the waits the
    /// workers registered. Clouds are resolved by their type key when first configured, not in the
    /// constructor, because each cloud takes this singleton in its own constructor.
    /// </summary>
    public class AppHost : IAppHost
    {
        private readonly TimeSpan RECONNECT_INTERVAL = TimeSpan.FromSeconds(10);

        private readonly ILogger<AppHost> _logger;
        private readonly IAppData _appData;
        private readonly IHostAgentHubClientFactory _clientFactory;
        private readonly ILifetimeScope _scope;
        private readonly ConcurrentDictionary<int, IWorkerCloud> _clouds = new ConcurrentDictionary<int, IWorkerCloud>();
        // Cloud changes come from hub callbacks and the registration answer; one at a time.
        private readonly SemaphoreSlim _cloudsSemaphore = new SemaphoreSlim(1, 1);

        private readonly ConcurrentDictionary<string, TaskCompletionSource<HostAgentJobRequest>> _jobRequests = new ConcurrentDictionary<string, TaskCompletionSource<HostAgentJobRequest>>();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _jobsStarted = new ConcurrentDictionary<string, TaskCompletionSource<bool>>();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _decommissions = new ConcurrentDictionary<string, TaskCompletionSource<string>>();

        private IHostAgentHubClient _client;
        private CancellationTokenSource _stopping = new CancellationTokenSource();

        public AppHost(ILogger<AppHost> logger, IAppData appData, IHostAgentHubClientFactory clientFactory, ILifetimeScope scope)
        {
            _logger = logger;
            _appData = appData;
            _clientFactory = clientFactory;
            _scope = scope;
        }

        /// <summary>
        /// Resumes the stored clouds, then connects in the background, trying again until the
        /// server answers.
        /// </summary>
        public async Task Start()
        {
            foreach (var configuration in _appData.GetClouds())
            {
                await Run("resuming cloud", () => AddOrUpdateCloud(configuration, false));
            }

            _ = Task.Run(Connect);
        }

        public async Task Stop()
        {
            _stopping.Cancel();
            if (_client != null)
            {
                try
                {
                    await _client.Disconnect();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Error disconnecting from LandeDex: {0}", ex.Message);
                }
            }
        }

        private async Task Connect()
        {
            while (!_stopping.IsCancellationRequested)
            {
                try
                {
                    if (_client == null)
                    {
                        _client = await _clientFactory.GetClient();
                        SetHandlers(_client);
                    }
                    await _client.Connect();
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogError("Cannot connect to LandeDex, trying again in {0} seconds: {1}", RECONNECT_INTERVAL.TotalSeconds, ex.Message);
                    await Task.Delay(RECONNECT_INTERVAL);
                }
            }
        }

        private void SetHandlers(IHostAgentHubClient client)
        {
            client.OnConnected(SyncClouds);
            client.OnError(Connect);
            client.OnAssignJobToCloud(AssignJobToCloud);
            client.OnWorkerJobStarted(workerId => Complete(_jobsStarted, workerId, true));
            client.OnDecommissionWorker(workerId => Complete(_decommissions, workerId, null));
            client.OnDecommissionWorkerWithSnapshot((workerId, snapshotName) => Complete(_decommissions, workerId, snapshotName));
            client.OnDeleteSnapshot((buildCloudId, snapshotName) => Run("deleteSnapshot", () =>
                _clouds.TryGetValue(buildCloudId, out var cloud) ? cloud.DeleteSnapshot(snapshotName) : Task.CompletedTask));
            client.OnCloudAdded(configuration => Run("cloudAdded", () => AddOrUpdateCloud(configuration, true)));
            client.OnCloudUpdated(configuration => Run("cloudUpdated", () => AddOrUpdateCloud(configuration, true)));
            client.OnCloudDeleted(configuration => Run("cloudDeleted", () => DeleteCloud(configuration.BuildCloudId)));
            client.OnPingHostAgentCallback(pingId => Run("pingHostAgentCallback", () =>
                client.SendPing(pingId, _clouds.Values.Select(GetAvailability).ToArray())));
        }

        /// <summary>
        /// The registration answer holds every cloud of this host: new ones are added, known ones
        /// updated, and the ones it no longer names are deleted.
        /// </summary>
        private async Task SyncClouds()
        {
            var configurations = await _client.RegisterHostAgent() ?? new List<BuildCloudConfigurationModel>();
            _logger.LogInformation("Host agent registered with {0} cloud(s)", configurations.Count);

            foreach (var configuration in configurations)
            {
                await Run("registering cloud", () => AddOrUpdateCloud(configuration, true));
            }

            foreach (var buildCloudId in _clouds.Keys.Except(configurations.Select(c => c.BuildCloudId)).ToList())
            {
                await Run("registering cloud", () => DeleteCloud(buildCloudId));
            }
        }

        private async Task AddOrUpdateCloud(BuildCloudConfigurationModel configuration, bool save)
        {
            await _cloudsSemaphore.WaitAsync();
            try
            {
                var added = !_clouds.TryGetValue(configuration.BuildCloudId, out var cloud);
                if (added)
                {
                    _logger.LogInformation("Adding {0} cloud {1} '{2}'", configuration.CloudType, configuration.BuildCloudId, configuration.Name);
                }
                else
                {
                    _logger.LogInformation("Updating cloud {0} '{1}'", configuration.BuildCloudId, configuration.Name);
                }
                // An update to an unknown type leaves the cloud running as it was.
                if (configuration.CloudType == null || !_scope.IsRegisteredWithKey<IWorkerCloud>(configuration.CloudType))
                {
                    _logger.LogError("Cloud {0} '{1}' has unknown type '{2}'", configuration.BuildCloudId, configuration.Name, configuration.CloudType);
                    return;
                }

                // The row goes first: every worker row refers to it.
                if (save)
                {
                    _appData.SaveCloud(configuration);
                }
                if (added)
                {
                    _clouds[configuration.BuildCloudId] = cloud = _scope.ResolveKeyed<IWorkerCloud>(configuration.CloudType);
                }

                cloud.Start(configuration);
            }
            finally
            {
                _cloudsSemaphore.Release();
            }
        }

        private async Task DeleteCloud(int buildCloudId)
        {
            await _cloudsSemaphore.WaitAsync();
            try
            {
                if (_clouds.TryRemove(buildCloudId, out var cloud))
                {
                    _logger.LogInformation("Deleting cloud {0}", buildCloudId);
                    // Workers go before the cloud row, which would take their rows with it while
                    // they still save their state.
                    await cloud.Delete();
                }
                _appData.DeleteCloud(buildCloudId);
            }
            finally
            {
                _cloudsSemaphore.Release();
            }
        }

        /// <summary>
        /// Reserves a ready worker of the cloud and hands it the job; with none ready, the server
        /// offers the job again later.
        /// </summary>
        private async Task AssignJobToCloud(int buildCloudId, HostAgentJobRequest job)
        {
            try
            {
                string workerId = null;
                if (_clouds.TryGetValue(buildCloudId, out var cloud))
                {
                    workerId = await cloud.GetNextAvailableWorker();
                }

                if (workerId == null)
                {
                    _logger.LogInformation("No ready worker in cloud {0} for job {1}; rescheduling", buildCloudId, job.JobId);
                    await _client.ReScheduleJob(job.JobId);
                    return;
                }

                // The worker takes over the job's worker id, and later messages name that one.
                job.WorkerId ??= workerId;
                _logger.LogInformation("Job {0} assigned to worker {1}", job.JobId, workerId);
                Complete(_jobRequests, workerId, job);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error assigning job {0} to cloud {1}: {2}", job.JobId, buildCloudId, ex.ToString());
            }
        }

        public TaskCompletionSource<HostAgentJobRequest> JobRequestReceived(string workerId, CancellationToken cancellationToken)
        {
            return Register(_jobRequests, workerId, cancellationToken);
        }

        public TaskCompletionSource<bool> WorkerJobStarted(string workerId, CancellationToken cancellationToken)
        {
            return Register(_jobsStarted, workerId, cancellationToken);
        }

        public TaskCompletionSource<string> WorkerDecommissioned(string workerId, CancellationToken cancellationToken)
        {
            return Register(_decommissions, workerId, cancellationToken);
        }

        /// <summary>
        /// Workers register the same wait again on every poll, so a pending wait is handed out
        /// again. A message that came while nobody waited is handed to the next registration
        /// already completed. A wait is cancelled with the worker's token.
        /// </summary>
        private static TaskCompletionSource<T> Register<T>(ConcurrentDictionary<string, TaskCompletionSource<T>> waits, string workerId, CancellationToken cancellationToken)
        {
            while (true)
            {
                var tcs = waits.GetOrAdd(workerId, _ => new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously));
                if (tcs.Task.IsCompleted)
                {
                    waits.TryRemove(new KeyValuePair<string, TaskCompletionSource<T>>(workerId, tcs));
                    if (tcs.Task.IsCanceled)
                    {
                        continue;
                    }
                    return tcs;
                }

                var registration = cancellationToken.Register(() => tcs.TrySetCanceled());
                tcs.Task.ContinueWith(t => registration.Dispose());
                return tcs;
            }
        }

        private static void Complete<T>(ConcurrentDictionary<string, TaskCompletionSource<T>> waits, string workerId, T result)
        {
            if (workerId == null)
            {
                return;
            }

            if (waits.TryGetValue(workerId, out var tcs) && tcs.TrySetResult(result))
            {
                waits.TryRemove(new KeyValuePair<string, TaskCompletionSource<T>>(workerId, tcs));
                return;
            }

            var kept = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            kept.SetResult(result);
            waits[workerId] = kept;
        }

        public async Task UpdateCloudAvailability(int buildCloudId, int availableWorkers, int busyWorkers)
        {
            // Workers report on every change into or out of Ready; the server's being away must
            // not stop them.
            try
            {
                if (_client != null)
                {
                    await _client.UpdateCloudAvailability(new BuildCloudAvailability { BuildCloudId = buildCloudId, AvailableWorkers = availableWorkers, BusyWorkers = busyWorkers });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Error updating cloud {0} availability: {1}", buildCloudId, ex.Message);
            }
        }

        public Task<string> GetJobStatus(string jobId)
        {
            return Client.GetJobStatus(jobId);
        }

        public Task QuotasExceeded(string jobId, HostAgentJobQuotas quotas)
        {
            return Client.JobQuotasExceeded(jobId, quotas);
        }

        public Task AddJobPerformanceCounters(string jobId, BuildJobPerformanceCounterModel counters)
        {
            return Client.AddJobPerformanceCounters(jobId, counters);
        }

        public Task WriteConsole(string workerId, JobWriteConsoleEventArgs args)
        {
            return Client.WriteConsole(workerId, args);
        }

        private IHostAgentHubClient Client => _client ?? throw new InvalidOperationException("Host agent is not connected to LandeDex.");

        private static BuildCloudAvailability GetAvailability(IWorkerCloud cloud)
        {
            return new BuildCloudAvailability
            {
                BuildCloudId = cloud.Configuration.BuildCloudId,
                AvailableWorkers = cloud.GetAvailableWorkers(),
                BusyWorkers = cloud.GetBusyWorkers()
            };
        }

        /// <summary>
        /// Runs the handler in the background, logging its failure; awaiting the task waits for it.
        /// </summary>
        private Task Run(string message, Func<Task> handler)
        {
            return Task.Run(async () =>
            {
                try
                {
                    await handler();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error handling '{0}': {1}", message, ex.ToString());
                }
            });
        }
    }
}
