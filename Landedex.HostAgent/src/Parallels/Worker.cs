/*
 * Runs one Parallels virtual-machine build worker as a state machine whose status is stored in the
 * database. Start launches RunAsync, which re-reads the metadata row on every pass and hands
 * control to the handler for the current status. Each handler drives the VM through
 * ParallelsWorker, waits on job and decommission signals from cloud.AppHost, and ends by writing
 * the next status through SetStatus, which saves it. Delete cancels the shared token, so the
 * loop's cancellation handler calls Terminate to remove the VM and the row. Failures move the
 * worker to Maintenance, which leads back to Recreate after a backoff period.
 */
using Landedex.Contracts;
using Landedex.HostAgent.Data;
using Landedex.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Landedex.BuildWorkers.Parallels;

namespace Landedex.HostAgent.Parallels
{
    public class Worker : IWorker
    {
        /// <summary>
        /// Owning cloud, used for the AppHost signals, the job start timeout, image lookups and the
        /// availability counts.
        /// </summary>
        private WorkerCloud cloud;
        private readonly string _workerName;
        private readonly object _startedLock = new object();
        private readonly object _metadataLock = new object();
        private readonly object _configurationLock = new object();
        /// <summary>
        /// Created by Start and cancelled and disposed by Delete; _cancellationToken keeps a copy
        /// of its token for every VM call and wait.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Cleared by SetStatus whenever the status changes. ReceiveJob and CheckMaintenance set it
        /// so that their one-time work runs once per entry into a status.
        /// </summary>
        private bool statusSignaled;
        private ParallelsWorkerMetadata _metadata;
        /// <summary>
        /// In-memory UTC start of the current maintenance period, so a new Worker instance starts
        /// the backoff again.
        /// </summary>
        private DateTime maintenanceStarted;
        private readonly WorkerConfiguration _configuration;
        private readonly ILogger<WorkerCloud> _logger;
        /// <summary>
        /// Guarded by _startedLock; once true, Start only logs and does not launch a second loop.
        /// </summary>
        private bool _started;

        public string Name => _workerName;

        public ParallelsWorkerMetadata Metadata
        {
            // Loads lazily under _metadataLock. If no row exists for the worker name, it inserts
            // one with the cloud's BuildCloudId and the default values of the other fields. Each
            // load uses a new HostAgentContext, and the returned object is not tracked afterwards.
            get
            {
                lock (_metadataLock)
                {
                    if (_metadata == null)
                    {
                        using (var db = new HostAgentContext())
                        {
                            _metadata = db.ParallelsWorkers.Find(_workerName);
                            if (_metadata == null)
                            {
                                _metadata = new ParallelsWorkerMetadata()
                                {
                                    WorkerName = _workerName,
                                    CloudId = cloud.Configuration.BuildCloudId
                                };
                                db.Add(_metadata);
                                db.SaveChanges();
                            }
                        }
                    }
                    return _metadata;
                }
            }

            // Only replaces the cached reference and writes nothing. Setting null makes the next
            // read reload the row.
            set
            {
                lock (_metadataLock)
                {
                    _metadata = value;
                }
            }
        }

        public WorkerConfiguration Configuration
        {
            // The lock guards only the read of the reference; callers such as ReceiveJob and
            // RevertToDefaultWorker change ImagePath and ImageOsType on the object directly.
            get
            {
                lock (_configurationLock)
                {
                    return _configuration;
                }
            }
        }

        public Worker(WorkerCloud cloud, string workerName, ILogger<WorkerCloud> logger)
        {
            this.cloud = cloud;
            _workerName = workerName;
            _configuration = new WorkerConfiguration();
            _logger = logger;
        }

        /// <summary>
        /// The check and the launch run under _startedLock, so concurrent Start calls launch at
        /// most one loop.
        /// </summary>
        public void Start()
        {
            LogInfo("Start", _workerName);
            lock (_startedLock)
            {
                if (!_started)
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                    _cancellationToken = _cancellationTokenSource.Token;

                    // RunAsync is not awaited. It runs synchronously up to its first incomplete
                    // await, which includes the first metadata load, while the lock is still held.
                    RunAsync();

                    _started = true;
                    LogInfo("Started", _workerName);
                }
                else
                {
                    LogInfo("Already started", _workerName);
                }
            }
        }

        /// <summary>
        /// Each pass reloads the status and runs exactly one handler, which usually changes the
        /// status and then continues. An unknown status or an unhandled exception moves the worker
        /// to Maintenance, and the loop goes on. Only cancellation ends the loop.
        /// </summary>
        private async Task RunAsync()
        {
            LogInfo("Run", _workerName);

            while (true)
            {
                try
                {
                    // Cancellation is checked once per pass, so a handler that is already running
                    // finishes or throws first. An awaited cancelled Task.Delay, as in
                    // CheckMaintenance, also ends up in the cancellation handler.
                    _cancellationToken.ThrowIfCancellationRequested();

                    // Forces a reload from the database, so the status that is dispatched is the
                    // stored one and not the cached object.
                    Metadata = null;
                    var status = Metadata.Status;

                    if (status == WorkerStatus.Create)
                    {
                        await CreateWorker();
                        continue;
                    }

                    if (status == WorkerStatus.Creating)
                    {
                        await EnsureWorkerStarted();
                        continue;
                    }

                    if (status == WorkerStatus.Ready ||
                        status == WorkerStatus.Reserved)
                    {
                        await ReceiveJob();
                        continue;
                    }

                    if (status == WorkerStatus.StartingJob)
                    {
                        await EnsureJobStarted();
                        continue;
                    }

                    if (status == WorkerStatus.Busy)
                    {
                        await EnsureJobFinished();
                        continue;
                    }

                    if (status == WorkerStatus.Recreate)
                    {
                        await RecreateWorker();
                        continue;
                    }

                    if (status == WorkerStatus.Maintenance)
                    {
                        await CheckMaintenance();
                        continue;
                    }

                    if (status == WorkerStatus.Off)
                    {
                        await TurnOffWorker();
                        continue;
                    }

                    await EnableMaintenance($"Unknown status: {Metadata.Status.ToString()}", null);
                }
                catch (OperationCanceledException oe)
                {
                    LogError("Terminating worker state loop: {0}", oe.Message);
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

        public void Delete()
        {
            // If the loop is running, Delete cancels it and leaves the cleanup to the loop's
            // cancellation handler. If it never started, Delete runs Terminate directly.
            LogInfo("Deleting worker from cloud.");

            lock (_startedLock)
            {
                if (_started)
                {
                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Cancel();
                        _cancellationTokenSource.Dispose();
                        _cancellationTokenSource = null;

                        LogInfo("Cancellation of Run() loop initiated.");
                    }
                    else
                    {
                        LogInfo("Cannot delete already terminated worker.");
                    }
                }
                else
                {
                    // Marking the worker as started first means a later Start call only logs
                    // "Already started" and does not bring the loop back for a worker being
                    // removed.
                    _started = true;
                    Terminate();
                    LogInfo("Worker was not started - just remove it from the underlying cloud.");
                }
            }
        }

        /// <summary>
        /// Errors are only logged, so nothing is thrown to the loop. DeleteWorkerInternal handles a
        /// failed VM deletion itself by entering Maintenance, and the metadata row is still removed
        /// afterwards.
        /// </summary>
        private async Task Terminate()
        {
            LogInfo("Terminating worker");

            try
            {
                await DeleteWorkerInternal();

                LogInfo("Delete metadata");
                DeleteMetadata();

                LogInfo("Worker terminated");
            }
            catch (Exception ex)
            {
                LogError("Error terminating worker: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Copying Preheated, ImagePath and ImageOsType into the metadata here is what
        /// IsConfigurationChanged later compares against. A new WorkerId is generated only when
        /// none is stored yet.
        /// </summary>
        private async Task CreateWorker()
        {
            if (Metadata.WorkerId == null)
            {
                Metadata.WorkerId = Guid.NewGuid().ToString("N");
            }
            Metadata.Preheated = Configuration.Preheated;
            Metadata.ImagePath = Configuration.ImagePath;
            Metadata.ImageOsType = Configuration.ImageOsType;
            SaveMetadata();

            // A non-preheated worker gets a VM only after ReceiveJob sets CreateIdleWorker for an
            // assigned job. Until then it reports Ready with no VM.
            if (!Configuration.Preheated && !Metadata.CreateIdleWorker)
            {
                LogInfo("Non-preheated worker has not been created - transitioning to Ready state.");
                await SetStatus(WorkerStatus.Ready);
                return;
            }

            LogInfo("Create worker");

            try
            {
                LogInfo("Creating virtual machine");

                // ImagePath is split at its first slash after backslashes are normalised:
                // "base\snap1" gives template "base" and snapshot "snap1", "a/b/c" gives "a" and
                // "b/c", and "base" gives "base" with a null snapshot.
                var templateVmName = Configuration.ImagePath.Replace('\\', '/');
                string snapshotName = null;
                var snapshotIndex = templateVmName.IndexOf('/');
                if (snapshotIndex != -1)
                {
                    snapshotName = templateVmName.Substring(snapshotIndex + 1);
                    templateVmName = templateVmName.Substring(0, snapshotIndex);
                }

                await ActionHelpers.RetryActionAsync(() => ParallelsWorker.CreateVirtualMachine(templateVmName, snapshotName, _workerName, _cancellationToken),
                    3, 3000);
            }
            catch (Exception ex)
            {
                await EnableMaintenance("Cannot create worker VM", ex);
                return;
            }

            try
            {
                LogInfo("Starting virtual machine");
                await ParallelsWorker.StartVirtualMachine(_workerName, _cancellationToken);
            }
            catch (Exception ex)
            {
                await EnableMaintenance("Cannot start worker VM", ex);
                return;
            }

            // Creating is reached only if both the create and the start succeeded; either failure
            // returns in Maintenance instead.
            await SetStatus(WorkerStatus.Creating);
        }

        /// <summary>
        /// Polls once a second until the VM reports started or GetJobStartTimeout seconds of local
        /// time pass. In custom-image or idle modes, a decommission signal ends the wait early with
        /// workerStarted still false.
        /// </summary>
        private async Task EnsureWorkerStarted()
        {
            LogInfo("Waiting for {0} seconds while created worker is online...", cloud.GetJobStartTimeout());

            bool workerStarted = false;
            TaskCompletionSource<string> tcsWorkerDecommissioned = null;
            // This same condition guards the later TrySetCanceled calls, so the source is non-null
            // wherever it is cancelled below.
            if (Metadata.CustomImage || Metadata.CreateIdleWorker)
            {
                tcsWorkerDecommissioned = cloud.AppHost.WorkerDecommissioned(Metadata.WorkerId, _cancellationToken);
            }
            var expiryTime = DateTime.Now.AddSeconds(cloud.GetJobStartTimeout());
            while (DateTime.Now < expiryTime)
            {
                var virtualMachineStarted = await ParallelsWorker.IsVirtualMachineStarted(_workerName, _cancellationToken);
                if (virtualMachineStarted)
                {
                    workerStarted = true;
                    break;
                }

                // The one-second delay paces the poll, and the decommission task, when present,
                // lets the wait end before the next poll.
                var tasks = new List<Task>
                {
                    Task.Delay(TimeSpan.FromSeconds(1), _cancellationToken)
                };

                if (tcsWorkerDecommissioned != null)
                    tasks.Add(tcsWorkerDecommissioned.Task);

                var winner = await Task.WhenAny(tasks.ToArray());
                if (tcsWorkerDecommissioned != null && winner == tcsWorkerDecommissioned.Task)
                {
                    LogInfo("Job finished or worker decommissioned before non-preheated worker started");
                    break;
                }
            }

            // Custom or idle workers get their job sent right away and move to StartingJob. A
            // plain preheated worker only becomes Ready. If the VM did not come up, custom or idle
            // workers revert to the default image and plain workers are recreated.
            if (workerStarted)
            {
                if (Metadata.CustomImage || Metadata.CreateIdleWorker)
                {
                    try
                    {
                        LogInfo("Sending build job details to virtual machine through JSON config file.");

                        await ParallelsWorker.SendJobToVirtualMachine(_workerName, AppSettings.LandeDexUrl, Metadata.WorkerId, _cancellationToken);
                        await SetStatus(WorkerStatus.StartingJob);
                    }
                    catch (Exception ex)
                    {
                        LogError("Error starting worker job: {0}", ex.Message);
                        tcsWorkerDecommissioned.TrySetCanceled();
                        await RevertToDefaultWorker();
                    }
                }
                else
                {
                    await SetStatus(WorkerStatus.Ready);
                }
            }
            else if (Metadata.CustomImage || Metadata.CreateIdleWorker)
            {
                LogError("Worker VM has not started (custom image or non-preheated mode).");
                tcsWorkerDecommissioned.TrySetCanceled();
                await RevertToDefaultWorker();
            }
            else
            {
                LogError("Worker VM has not started.");
                await SetStatus(WorkerStatus.Recreate);
            }
        }

        /// <summary>
        /// Called again on every pass while the status is Ready or Reserved. Each call registers
        /// for a job request for the current WorkerId and waits at most 10 seconds.
        /// </summary>
        private async Task ReceiveJob()
        {
            // Pushes availability once on entry to Ready or Reserved, not on every 10-second pass.
            if (!statusSignaled)
            {
                LogInfo("Ready");
                statusSignaled = true;

                await cloud.AppHost.UpdateCloudAvailability(cloud.Configuration.BuildCloudId, cloud.GetAvailableWorkers(), cloud.GetBusyWorkers());
            }

            TaskCompletionSource<HostAgentJobRequest> tcsRequestReceived = cloud.AppHost.JobRequestReceived(Metadata.WorkerId, _cancellationToken);

            var requestReceivedTask = tcsRequestReceived.Task;
            var delayTask = Task.Delay(TimeSpan.FromSeconds(10), _cancellationToken);

            var winner = await Task.WhenAny(requestReceivedTask, delayTask);
            if (winner == requestReceivedTask)
            {
                HostAgentJobRequest jobRequest = requestReceivedTask.Result;
                string workerId = jobRequest.WorkerId;
                string jobId = jobRequest.JobId;
                int jobTimeout = jobRequest.JobTimeout;
                string jobName = jobRequest.JobName;
                string imageName = jobRequest.ImageName;

                LogInfo("Received job message: WorkerId={0}, JobId={1}, JobName={2}, JobTimeout={3}, ImageName={4}",
                    workerId,
                    jobId,
                    jobName,
                    jobTimeout,
                    imageName);

                // The request's WorkerId replaces the stored one and is used for every later
                // signal lookup.
                Metadata.WorkerId = workerId;
                Metadata.JobId = jobId;
                Metadata.JobTimeout = jobTimeout;
                Metadata.JobName = jobName;
                SaveMetadata();

                string argImagePath = null;
                string argImageOsType = null;
                if (!string.IsNullOrEmpty(imageName))
                {
                    argImagePath = cloud.GetImagePath(imageName);
                    argImageOsType = cloud.GetImageOsType(imageName);
                }

                // Non-preheated: CreateIdleWorker makes the next CreateWorker build a VM. The
                // job's image replaces the configuration only when a name was given, and the
                // status goes straight to Create without a delete step.
                if (!Configuration.Preheated)
                {
                    // Transition to non-preheated flow (with a custom worker).
                    Metadata.CreateIdleWorker = true;
                    SaveMetadata();

                    if (!string.IsNullOrEmpty(imageName))
                    {
                        Configuration.ImagePath = cloud.GetImagePath(imageName);
                        Configuration.ImageOsType = cloud.GetImageOsType(imageName);
                    }

                    LogInfo("A new {0} job has been assigned to idle worker. Creating worker...", jobName);

                    await SetStatus(WorkerStatus.Create);
                }
                else if (argImagePath != null &&
                    !argImagePath.Equals(Metadata.ImagePath, StringComparison.OrdinalIgnoreCase))
                {
                    // Transitioning from preheated to a custom build worker.
                    Metadata.CustomImage = true;
                    SaveMetadata();

                    if (argImagePath != null && argImageOsType != null)
                    {
                        Configuration.ImagePath = argImagePath;
                        Configuration.ImageOsType = argImageOsType;
                    }

                    LogInfo("Custom worker image/config has been supplied: {0}. Re-creating worker...", imageName);
                    await SetStatus(WorkerStatus.Recreate);
                }
                else
                {
                    // Same image: the job is handed to the running VM, and a failure to send it
                    // rebuilds the worker.
                    try
                    {
                        LogInfo("Sending build job details to virtual machine through JSON config file.");

                        await ParallelsWorker.SendJobToVirtualMachine(_workerName, AppSettings.LandeDexUrl, Metadata.WorkerId, _cancellationToken);
                        await SetStatus(WorkerStatus.StartingJob);
                    }
                    catch (Exception ex)
                    {
                        LogError("Error starting worker job via JSON config: {0}", ex.Message);
                        await SetStatus(WorkerStatus.Recreate);
                    }
                }
            }
            else if (IsConfigurationChanged())
            {
                LogInfo("Worker configuration changed. Re-creating worker...");
                tcsRequestReceived.TrySetCanceled();
                await SetStatus(WorkerStatus.Recreate);
            }
            else
            {
                if (delayTask.IsCanceled)
                {
                    // Sometimes the winner completes when the cancellation token was raised so just handle that
                    // by finishing the pipe tcs
                    tcsRequestReceived.TrySetCanceled();
                }
            }
        }

        /// <summary>
        /// The wait is measured from StatusUpdated, so a pass that resumes a stored StartingJob
        /// status waits only for the rest of the timeout. Example: a 180-second timeout with the
        /// status set 100 seconds ago gives 80000 ms. A negative remainder is clamped to 0, so the
        /// delay ends at once and the job status check decides.
        /// </summary>
        private async Task EnsureJobStarted()
        {
            LogInfo("Waiting worker for {0} seconds to start a job...", cloud.GetJobStartTimeout());

            var jobId = Metadata.JobId;
            var remainingTime = Metadata.StatusUpdated.AddSeconds(cloud.GetJobStartTimeout()) - DateTime.Now;
            var jobStartTimeoutMs = remainingTime.TotalMilliseconds > 0 ? Convert.ToInt32(remainingTime.TotalMilliseconds) : 0;
            
            TaskCompletionSource<bool> tcsJobStartedOrWorkerJobStarted = cloud.AppHost.WorkerJobStarted(Metadata.WorkerId, _cancellationToken);
            TaskCompletionSource<string> tcsWorkerDecommissioned = cloud.AppHost.WorkerDecommissioned(Metadata.WorkerId, _cancellationToken);

            Task<bool> jobStartedOrWorkerJobStartedTask = tcsJobStartedOrWorkerJobStarted.Task;
            Task<string> workerDecommissionedTask = tcsWorkerDecommissioned.Task;

            // Three-way race: the job-started signal, the decommission signal, or the remaining
            // start timeout.
            var winner = await Task.WhenAny(jobStartedOrWorkerJobStartedTask,
                workerDecommissionedTask,
                Task.Delay(jobStartTimeoutMs, _cancellationToken));

            if (winner == jobStartedOrWorkerJobStartedTask)
            {
                LogInfo("Job {0} has started successfully.", jobId);
                await SetStatus(WorkerStatus.Busy);
            }
            else if (winner == workerDecommissionedTask)
            {
                LogInfo("Job {0} has finished or worker decommissioned while being started.", jobId);

                tcsJobStartedOrWorkerJobStarted.TrySetCanceled();

                if (Metadata.CustomImage || Metadata.CreateIdleWorker)
                {
                    await RevertToDefaultWorker();
                }
                else
                {
                    await SetStatus(WorkerStatus.Recreate);
                }
            }
            else
            {
                // On timeout the job status is queried in case a signal was missed. A query error
                // counts as "queued", so that job is treated as not started.
                string jobStatus;
                try
                {
                    // Check job status to be sure that Host Agent did not miss event notifications

                    jobStatus = await cloud.AppHost.GetJobStatus(jobId);
                    LogInfo("Job {0} status is '{1}'", jobId, jobStatus);
                }
                catch (Exception ex)
                {
                    LogError("Error reading job {0} status: {1}", jobId, ex.Message);
                    jobStatus = "queued";
                }

                // "running" means the job is under way and the worker goes to Busy. Any other
                // status besides "queued" means it already ended. "queued" means it never started.
                // Both non-running cases tear the worker down the same way, and only the log
                // message differs.
                if (jobStatus == "running")
                {
                    LogInfo("Job {0} has started successfully (after checking job status).", jobId);
                    tcsJobStartedOrWorkerJobStarted.TrySetCanceled();
                    await SetStatus(WorkerStatus.Busy);
                }
                else if (jobStatus != "queued")
                {
                    LogInfo("Job {0} has finished within check interval (after checking job status). Reverting worker...", jobId);

                    tcsJobStartedOrWorkerJobStarted.TrySetCanceled();
                    tcsWorkerDecommissioned.TrySetCanceled();

                    if (Metadata.CustomImage || Metadata.CreateIdleWorker)
                    {
                        await RevertToDefaultWorker();
                    }
                    else
                    {
                        await SetStatus(WorkerStatus.Recreate);
                    }
                }
                else
                {
                    LogError("Guest OS has not started job {0} in {1} seconds. Re-creating worker...",
                        jobId,
                        cloud.GetJobStartTimeout());

                    tcsJobStartedOrWorkerJobStarted.TrySetCanceled();
                    tcsWorkerDecommissioned.TrySetCanceled();

                    if (Metadata.CustomImage || Metadata.CreateIdleWorker)
                    {
                        await RevertToDefaultWorker();
                    }
                    else
                    {
                        await SetStatus(WorkerStatus.Recreate);
                    }
                }
            }
        }

        /// <summary>
        /// Every path through this method ends in RevertToDefaultWorker or Recreate, so a worker is
        /// never reused after a job. The deadline is StatusUpdated plus JobTimeout + 1 minutes:
        /// with JobTimeout 60 and Busy set 20 minutes ago, it waits up to 41 minutes, and if the
        /// deadline has passed it skips the wait.
        /// </summary>
        private async Task EnsureJobFinished()
        {
            var jobId = Metadata.JobId;
            var jobTimeout = Metadata.JobTimeout;
            var remainingTime = Metadata.StatusUpdated.AddMinutes(jobTimeout + 1) - DateTime.Now;

            LogInfo("Ensure job {0} has finished in {1} minutes...", jobId, jobTimeout);

            if (remainingTime.TotalMilliseconds > 0)
            {
                var tcsWorkerDecommissioned = cloud.AppHost.WorkerDecommissioned(Metadata.WorkerId, _cancellationToken);
                var workerDecommissionedTask = tcsWorkerDecommissioned.Task;

                var winner = await Task.WhenAny(workerDecommissionedTask, Task.Delay(remainingTime, _cancellationToken));
                if (winner == workerDecommissionedTask)
                {
                    LogInfo("Job {0} has finished or worker decommissioned. Reverting worker...", jobId);
                }
                else
                {
                    LogError("Job {0} has not finished in {1} minutes. Reverting worker...", jobId, jobTimeout);
                    tcsWorkerDecommissioned.TrySetCanceled();
                }
            }

            // in either case reverting worker to default state
            if (Metadata.CustomImage || Metadata.CreateIdleWorker)
            {
                await RevertToDefaultWorker();
                return;
            }

            await SetStatus(WorkerStatus.Recreate);
        }

        /// <summary>
        /// Restores the cloud's default image and clears both mode flags before the rebuild.
        /// Configuration.Preheated is left unchanged.
        /// </summary>
        private async Task RevertToDefaultWorker()
        {
            Configuration.ImagePath = cloud.GetDefaultImagePath();
            Configuration.ImageOsType = cloud.GetDefaultImageOsType();
            Metadata.CustomImage = false;
            Metadata.CreateIdleWorker = false;
            SaveMetadata();

            await SetStatus(WorkerStatus.Recreate);
        }

        /// <summary>
        /// The worker ends in Maintenance, which CheckMaintenance moves to Recreate after the
        /// backoff, so an Off worker is rebuilt after that period.
        /// </summary>
        private async Task TurnOffWorker()
        {
            await DeleteWorkerInternal();
            await SetStatus(WorkerStatus.Maintenance);
        }

        private async Task RecreateWorker()
        {
            await DeleteWorkerInternal();
            // A failed deletion has put the worker in maintenance, which recreates it later.
            if (Metadata.Status != WorkerStatus.Maintenance)
            {
                await SetStatus(WorkerStatus.Create);
            }
        }

        /// <summary>
        /// A failure to stop the VM is only a warning and deletion is still attempted. A failure to
        /// delete it puts the worker in Maintenance without throwing, which RecreateWorker checks
        /// for.
        /// </summary>
        private async Task DeleteWorkerInternal()
        {
            LogInfo("Delete worker VM from Hyper-V");

            try
            {
                LogInfo("Stopping virtual machine");
                await ActionHelpers.RetryActionAsync(() => ParallelsWorker.StopVirtualMachine(_workerName, _cancellationToken),
                    3, 3000);
            }
            catch (Exception ex)
            {
                LogWarning("Error stopping VM", ex);
            }

            try
            {
                LogInfo("Deleting virtual machine");
                await ActionHelpers.RetryActionAsync(() => ParallelsWorker.DeleteVirtualMachine(_workerName, _cancellationToken),
                    3, 3000);
            }
            catch (Exception ex)
            {
                // The failure is handled here and no exception is thrown; RecreateWorker then
                // leaves the worker in Maintenance.
                await EnableMaintenance("Error deleting VM", ex);
                return;
            }
        }

        /// <summary>
        /// Compares the live configuration with what the last CreateWorker stored. An empty
        /// configured ImagePath never counts as a change, and the path comparison is
        /// case-sensitive. Example: "win/base" against "Win/base" counts as changed.
        /// </summary>
        private bool IsConfigurationChanged()
        {
            return (Configuration.Preheated != Metadata.Preheated) ||
                (!string.IsNullOrEmpty(Configuration.ImagePath) && Configuration.ImagePath != Metadata.ImagePath);
        }

        /// <summary>
        /// Public entry for status changes. It stamps StatusUpdated in local time, which
        /// EnsureJobStarted and EnsureJobFinished use as the base for their deadlines.
        /// </summary>
        public async Task SetStatus(WorkerStatus status)
        {
            if (Metadata.Status != status)
            {
                statusSignaled = false;
                _logger.LogInformation($"Set status: {status}");
            }

            // Check if this status transition requires cloud availability update
            var updateCloudAvailability = (Metadata.Status != status) && ((Metadata.Status == WorkerStatus.Ready) || (status == WorkerStatus.Ready));

            // Clear job data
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

            // Availability is pushed only after the new status has been saved.
            if (updateCloudAvailability)
            {
                await cloud.AppHost.UpdateCloudAvailability(cloud.Configuration.BuildCloudId, cloud.GetAvailableWorkers(), cloud.GetBusyWorkers());
            }
        }

        /// <summary>
        /// Message and exception text are set on the metadata and saved by the SetStatus call that
        /// follows.
        /// </summary>
        private async Task EnableMaintenance(string message, Exception ex)
        {
            LogInfo("Entering Maintenance mode.");
            LogError(message);

            Metadata.LastError = message;
            if (ex != null)
            {
                LogError(ex.ToString());
                Metadata.LastException = ex.ToString();
            }

            await SetStatus(WorkerStatus.Maintenance);
        }

        /// <summary>
        /// The first pass after entering Maintenance stamps the start time. Each pass then waits 10
        /// seconds, and once MaintenanceBackoffTimeout seconds have passed it moves to Recreate. A
        /// 300-second backoff takes about 30 passes.
        /// </summary>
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

        /// <summary>
        /// Does nothing when no metadata is cached. Otherwise it attaches the cached object to a
        /// new context with Update, which marks the whole entity as modified, and saves it.
        /// </summary>
        private void SaveMetadata()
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

        /// <summary>
        /// When nothing is cached, it looks the row up by worker name first. If no row exists,
        /// nothing is removed.
        /// </summary>
        private void DeleteMetadata()
        {
            lock (_metadataLock)
            {
                using (var db = new HostAgentContext())
                {
                    if (_metadata == null) _metadata = db.ParallelsWorkers.Find(_workerName);
                    if (_metadata != null)
                    {
                        db.Remove(_metadata);
                        db.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// The worker name is added in front of the message, which then works as the logger's
        /// template, with args filling its {0}-style placeholders.
        /// </summary>
        private void LogInfo(string message, params object[] args)
        {
            _logger.LogInformation($"[{_workerName}] {message}", args);
        }

        private void LogWarning(string message, params object[] args)
        {
            _logger.LogWarning($"[{_workerName}] {message}", args);
        }

        private void LogError(string message, params object[] args)
        {
            _logger.LogError($"[{_workerName}] {message}", args);
        }
    }
}
