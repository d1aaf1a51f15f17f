using System;
using System.Threading;
using System.Threading.Tasks;
using Landedex.HostAgent.Data;
using Microsoft.Extensions.Logging;

namespace Landedex.HostAgent
{
    /// <summary>
    /// A worker with no machine to keep: it is Ready at once, starts a build agent (a process or a
    /// container) when it receives a job, and ends it when the job is over. States as the VM
    /// workers go through them: Ready or Reserved while waiting for a job, StartingJob once the
    /// agent runs, Busy once the server says the job started, then Recreate, which ends the agent
    /// and makes a fresh worker. An agent that ends by itself ends the job's wait too.
    /// </summary>
    public abstract class AgentWorkerBase<TMetadata> : IWorker where TMetadata : WorkerMetadataBase, new()
    {
        private readonly object _startedLock = new object();
        private readonly object _metadataLock = new object();
        private CancellationTokenSource _cancellationTokenSource;
        private bool _started;
        private bool statusSignaled;
        private DateTime maintenanceStarted;
        private TMetadata _metadata;

        protected readonly IWorkerCloud _cloud;
        protected readonly ILogger _logger;
        protected CancellationToken _cancellationToken;

        protected AgentWorkerBase(IWorkerCloud cloud, string workerName, ILogger logger)
        {
            _cloud = cloud;
            Name = workerName;
            _logger = logger;
        }

        public string Name { get; }

        /// <summary>
        /// Starts the job's build agent and records it in the metadata.
        /// </summary>
        protected abstract Task StartAgent(HostAgentJobRequest job);

        /// <summary>
        /// Ends the agent if it still runs; does nothing when there is none.
        /// </summary>
        protected abstract Task StopAgent();

        protected abstract Task<bool> IsAgentRunning();

        public TMetadata Metadata
        {
            get
            {
                lock (_metadataLock)
                {
                    if (_metadata == null)
                    {
                        using (var db = new HostAgentContext())
                        {
                            _metadata = db.Set<TMetadata>().Find(Name);
                            if (_metadata == null)
                            {
                                _metadata = new TMetadata { WorkerName = Name, CloudId = _cloud.Configuration.BuildCloudId };
                                db.Add(_metadata);
                                db.SaveChanges();
                            }
                        }
                    }
                    return _metadata;
                }
            }

            set
            {
                lock (_metadataLock)
                {
                    _metadata = value;
                }
            }
        }

        public void Start()
        {
            lock (_startedLock)
            {
                if (!_started)
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                    _cancellationToken = _cancellationTokenSource.Token;
                    _ = RunAsync();
                    _started = true;
                    LogInfo("Started");
                }
            }
        }

        public void Delete()
        {
            LogInfo("Deleting worker from cloud.");
            lock (_startedLock)
            {
                if (_started)
                {
                    _cancellationTokenSource?.Cancel();
                }
                else
                {
                    // A worker that never ran is removed at once, and cannot be started later.
                    _started = true;
                    _ = Terminate();
                }
            }
        }

        private async Task RunAsync()
        {
            while (true)
            {
                try
                {
                    _cancellationToken.ThrowIfCancellationRequested();

                    // The status is read from the database on every pass, as the VM workers do.
                    Metadata = null;
                    switch (Metadata.Status)
                    {
                        case WorkerStatus.Create:
                            if (Metadata.WorkerId == null)
                            {
                                Metadata.WorkerId = Guid.NewGuid().ToString("N");
                            }
                            await SetStatus(WorkerStatus.Ready);
                            break;
                        case WorkerStatus.Ready:
                        case WorkerStatus.Reserved:
                            await ReceiveJob();
                            break;
                        case WorkerStatus.StartingJob:
                            await EnsureJobStarted();
                            break;
                        case WorkerStatus.Busy:
                            await EnsureJobFinished();
                            break;
                        case WorkerStatus.Recreate:
                            await StopAgent();
                            await SetStatus(WorkerStatus.Create);
                            break;
                        case WorkerStatus.Maintenance:
                            await CheckMaintenance();
                            break;
                        case WorkerStatus.Off:
                            await StopAgent();
                            await SetStatus(WorkerStatus.Maintenance);
                            break;
                        default:
                            await EnableMaintenance($"Unknown status: {Metadata.Status}", null);
                            break;
                    }
                }
                catch (OperationCanceledException oe)
                {
                    LogInfo("Terminating worker state loop: {0}", oe.Message);
                    await Terminate();
                    return;
                }
                catch (Exception ex)
                {
                    LogError("Global unhandled RunAsync error: {0}", ex.ToString());
                    await EnableMaintenance("Global unhandled RunAsync error", ex);
                }
            }
        }

        private async Task Terminate()
        {
            try
            {
                await StopAgent();
                lock (_metadataLock)
                {
                    using (var db = new HostAgentContext())
                    {
                        var metadata = db.Set<TMetadata>().Find(Name);
                        if (metadata != null)
                        {
                            db.Remove(metadata);
                            db.SaveChanges();
                        }
                    }
                }
                LogInfo("Worker terminated");
            }
            catch (Exception ex)
            {
                LogError("Error terminating worker: {0}", ex.ToString());
            }
        }

        private async Task ReceiveJob()
        {
            if (!statusSignaled)
            {
                LogInfo("Ready");
                statusSignaled = true;
                await _cloud.AppHost.UpdateCloudAvailability(_cloud.Configuration.BuildCloudId, _cloud.GetAvailableWorkers(), _cloud.GetBusyWorkers());
            }

            var tcsRequestReceived = _cloud.AppHost.JobRequestReceived(Metadata.WorkerId, _cancellationToken);
            var winner = await Task.WhenAny(tcsRequestReceived.Task, Task.Delay(TimeSpan.FromSeconds(10), _cancellationToken));
            _cancellationToken.ThrowIfCancellationRequested();
            if (winner != tcsRequestReceived.Task)
            {
                return;
            }

            var job = tcsRequestReceived.Task.Result;
            LogInfo("Received job message: WorkerId={0}, JobId={1}, JobName={2}, JobTimeout={3}, ImageName={4}",
                job.WorkerId, job.JobId, job.JobName, job.JobTimeout, job.ImageName);

            // From here on the server's worker id names this worker.
            Metadata.WorkerId = job.WorkerId;
            Metadata.JobId = job.JobId;
            Metadata.JobName = job.JobName;
            Metadata.JobTimeout = job.JobTimeout;
            SaveMetadata();

            try
            {
                await StartAgent(job);
                SaveMetadata();
            }
            catch (Exception ex)
            {
                await EnableMaintenance("Cannot start build agent", ex);
                return;
            }

            await SetStatus(WorkerStatus.StartingJob);
        }

        private async Task EnsureJobStarted()
        {
            var jobId = Metadata.JobId;
            var remainingTime = Metadata.StatusUpdated.AddSeconds(_cloud.GetJobStartTimeout()) - DateTime.Now;
            var timeoutMs = remainingTime.TotalMilliseconds > 0 ? Convert.ToInt32(remainingTime.TotalMilliseconds) : 0;

            LogInfo("Waiting worker for {0} seconds to start job {1}...", _cloud.GetJobStartTimeout(), jobId);

            var tcsJobStarted = _cloud.AppHost.WorkerJobStarted(Metadata.WorkerId, _cancellationToken);
            var tcsDecommissioned = _cloud.AppHost.WorkerDecommissioned(Metadata.WorkerId, _cancellationToken);
            using var waitCancellation = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken);
            var agentEnded = WaitForAgentEnd(waitCancellation.Token);

            var winner = await Task.WhenAny(tcsJobStarted.Task, tcsDecommissioned.Task, agentEnded, Task.Delay(timeoutMs, _cancellationToken));
            waitCancellation.Cancel();
            _cancellationToken.ThrowIfCancellationRequested();

            if (winner == tcsJobStarted.Task)
            {
                LogInfo("Job {0} has started successfully.", jobId);
                await SetStatus(WorkerStatus.Busy);
                return;
            }

            tcsJobStarted.TrySetCanceled();
            if (winner == tcsDecommissioned.Task || winner == agentEnded)
            {
                LogInfo("Job {0} has finished or worker decommissioned while being started.", jobId);
                tcsDecommissioned.TrySetCanceled();
                await SetStatus(WorkerStatus.Recreate);
                return;
            }

            // The start message may have been missed, so the server's word decides.
            tcsDecommissioned.TrySetCanceled();
            string jobStatus;
            try
            {
                jobStatus = await _cloud.AppHost.GetJobStatus(jobId);
            }
            catch (Exception ex)
            {
                LogError("Error reading job {0} status: {1}", jobId, ex.Message);
                jobStatus = "queued";
            }

            if (jobStatus == "running")
            {
                LogInfo("Job {0} has started successfully (after checking job status).", jobId);
                await SetStatus(WorkerStatus.Busy);
            }
            else
            {
                LogError("Job {0} has not started in {1} seconds (status '{2}'). Re-creating worker...", jobId, _cloud.GetJobStartTimeout(), jobStatus);
                await SetStatus(WorkerStatus.Recreate);
            }
        }

        private async Task EnsureJobFinished()
        {
            var jobId = Metadata.JobId;
            var remainingTime = Metadata.StatusUpdated.AddMinutes(Metadata.JobTimeout + 1) - DateTime.Now;

            LogInfo("Ensure job {0} has finished in {1} minutes...", jobId, Metadata.JobTimeout);

            if (remainingTime.TotalMilliseconds > 0)
            {
                var tcsDecommissioned = _cloud.AppHost.WorkerDecommissioned(Metadata.WorkerId, _cancellationToken);
                using var waitCancellation = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken);
                var agentEnded = WaitForAgentEnd(waitCancellation.Token);

                var winner = await Task.WhenAny(tcsDecommissioned.Task, agentEnded, Task.Delay(remainingTime, _cancellationToken));
                waitCancellation.Cancel();
                _cancellationToken.ThrowIfCancellationRequested();

                if (winner == tcsDecommissioned.Task)
                {
                    LogInfo("Job {0} has finished or worker decommissioned.", jobId);
                }
                else
                {
                    tcsDecommissioned.TrySetCanceled();
                    LogInfo(winner == agentEnded ? "Build agent of job {0} has ended." : "Job {0} has not finished in time.", jobId);
                }
            }

            await SetStatus(WorkerStatus.Recreate);
        }

        private async Task WaitForAgentEnd(CancellationToken cancellationToken)
        {
            while (await IsAgentRunning())
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }
        }

        public async Task SetStatus(WorkerStatus status)
        {
            if (Metadata.Status != status)
            {
                statusSignaled = false;
                LogInfo("Set status: {0}", status);
            }

            var updateCloudAvailability = (Metadata.Status != status) && ((Metadata.Status == WorkerStatus.Ready) || (status == WorkerStatus.Ready));

            if (status == WorkerStatus.Ready)
            {
                Metadata.JobId = null;
                Metadata.JobName = null;
                Metadata.JobTimeout = 0;
                Metadata.LastError = null;
                Metadata.LastException = null;
            }

            Metadata.Status = status;
            Metadata.StatusUpdated = DateTime.Now;
            SaveMetadata();

            if (updateCloudAvailability)
            {
                await _cloud.AppHost.UpdateCloudAvailability(_cloud.Configuration.BuildCloudId, _cloud.GetAvailableWorkers(), _cloud.GetBusyWorkers());
            }
        }

        private async Task EnableMaintenance(string message, Exception ex)
        {
            LogError(message);
            Metadata.LastError = message;
            if (ex != null)
            {
                LogError(ex.ToString());
                Metadata.LastException = ex.ToString();
            }

            await SetStatus(WorkerStatus.Maintenance);
        }

        private async Task CheckMaintenance()
        {
            if (!statusSignaled)
            {
                LogInfo("Maintenance");
                maintenanceStarted = DateTime.UtcNow;
                statusSignaled = true;
            }

            await Task.Delay(TimeSpan.FromSeconds(10), _cancellationToken);
            if (DateTime.UtcNow >= maintenanceStarted.AddSeconds(AppSettings.MaintenanceBackoffTimeout))
            {
                await SetStatus(WorkerStatus.Recreate);
            }
        }

        protected void SaveMetadata()
        {
            lock (_metadataLock)
            {
                if (_metadata != null)
                {
                    using (var db = new HostAgentContext())
                    {
                        db.Update(_metadata);
                        db.SaveChanges();
                    }
                }
            }
        }

        protected void LogInfo(string message, params object[] args)
        {
            _logger.LogInformation($"[{Name}] {message}", args);
        }

        protected void LogError(string message, params object[] args)
        {
            _logger.LogError($"[{Name}] {message}", args);
        }
    }
}
