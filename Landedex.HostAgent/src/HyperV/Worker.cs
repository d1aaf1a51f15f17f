using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Landedex.BuildWorkers.HyperV;
using Landedex.Contracts;
using Landedex.HostAgent.Data;
using Landedex.Models;
using Microsoft.Extensions.Logging;

namespace Landedex.HostAgent.HyperV
{
    /// <summary>
    /// The attribute marks the whole class as Windows-only for the platform analyzer, matching its
    /// use of PerformanceCounter and the Hyper-V utility calls.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class Worker : IWorker
    {
        /// <summary>
        /// Owning cloud, reached for AppHost messaging and availability updates, timeouts, image
        /// lookups and default VM settings.
        /// </summary>
        private WorkerCloud cloud;
        /// <summary>
        /// Serves as the Hyper-V VM name, the key of the HypervWorkers row, the prefix of every log
        /// line and the prefix matched against performance counter instance names.
        /// </summary>
        private readonly string _workerName;
        /// <summary>
        /// Taken by Start and Delete so that checking and setting _started happen together and at
        /// most one loop is ever launched.
        /// </summary>
        private readonly object _startedLock = new object();
        /// <summary>
        /// Guards loading, replacing and saving the cached _metadata reference; the background
        /// poller and the main loop both go through it when they save.
        /// </summary>
        private readonly object _metadataLock = new object();
        private readonly object _configurationLock = new object();
        /// <summary>
        /// Created in Start and cancelled, disposed and nulled in Delete; a null value after a
        /// start means the worker has already been told to stop.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// A copy of the token is kept so the loop and its handlers still observe the cancellation
        /// after Delete has disposed and nulled the source.
        /// </summary>
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Cached database row; null means the next read of Metadata loads it again, which RunAsync
        /// forces at the start of every pass.
        /// </summary>
        private HypervWorkerMetadata _metadata;
        /// <summary>
        /// Desired VM settings held in memory; ReceiveJob and RevertToDefaultWorker change them,
        /// CreateWorker copies them into the metadata, and IsConfigurationChanged compares the two.
        /// </summary>
        private readonly WorkerConfiguration _configuration;
        private readonly ILogger<WorkerCloud> _logger;
        /// <summary>
        /// Cleared by SetStatus on every status change and set by ReceiveJob and CheckMaintenance,
        /// so their one-off action runs once per entry into Ready or Maintenance.
        /// </summary>
        private bool statusSignaled;
        /// <summary>
        /// UTC time at which the current Maintenance stay was first seen; it lives only in memory,
        /// so a new instance starts the backoff over.
        /// </summary>
        private DateTime maintenanceStarted;
        /// <summary>
        /// True once Start launched the loop or Delete handled a worker that never started; in both
        /// cases a later Start only logs and does nothing.
        /// </summary>
        private bool _started;

        /// <summary>
        /// Does no database or Hyper-V work; the metadata row is read or created lazily on the
        /// first access to Metadata.
        /// </summary>
        public Worker(WorkerCloud cloud, string workerName, ILogger<WorkerCloud> logger)
        {
            this.cloud = cloud;
            _workerName = workerName;
            _configuration = new WorkerConfiguration();
            _logger = logger;
        }

        public string Name => _workerName;

        /// <summary>
        /// The getter returns the cached row or loads it by worker name; when no row exists it
        /// inserts one holding only the worker name and the cloud id, so a brand-new worker starts
        /// from the status default of a fresh row.
        /// </summary>
        public HypervWorkerMetadata Metadata
        {
            get
            {
                lock (_metadataLock)
                {
                    if (_metadata == null)
                    {
                        // A short-lived context is used per load, so the returned entity is no
                        // longer tracked afterwards; SaveMetadata relies on Update to attach it
                        // again.
                        using (var context = new HostAgentContext())
                        {
                            _metadata = context.HypervWorkers.Find(_workerName);

                            if (_metadata == null)
                            {
                                _metadata = new HypervWorkerMetadata
                                {
                                    WorkerName = _workerName,
                                    CloudId = cloud.Configuration.BuildCloudId
                                };

                                // The insert is saved immediately so that later SaveMetadata calls
                                // update an existing row instead of a missing one.
                                context.Add(_metadata);
                                context.SaveChanges();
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
                    // Assigning null is how RunAsync drops the cache and forces a fresh read of
                    // the row on the next access.
                    this._metadata = value;
                }
            }
        }

        /// <summary>
        /// Hands out the one shared instance, so callers change the worker's settings directly
        /// through the returned object.
        /// </summary>
        public WorkerConfiguration Configuration
        {
            get
            {
                lock (_configurationLock)
                {
                    return _configuration;
                }
            }
        }

        /// <summary>
        /// Launches RunAsync without awaiting it; the loop handles its own errors, and repeated
        /// calls only log.
        /// </summary>
        public void Start()
        {
            LogInfo("Start", _workerName);

            lock (_startedLock)
            {
                if (!_started)
                {
                    // Cancellation
                    _cancellationTokenSource = new CancellationTokenSource();
                    // The token must be in place before RunAsync starts, because the loop checks
                    // it at the top of its first pass.
                    _cancellationToken = _cancellationTokenSource.Token;

                    // Fire and forget
                    Task worker = this.RunAsync();

                    // RunAsync runs on this thread until its first await that does not complete at
                    // once, so its first metadata load happens while _startedLock is still held.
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
        /// Runs one state-machine step per pass for the life of the worker and returns only through
        /// the cancellation branch. The loop itself never waits; pacing comes from the handlers,
        /// such as ReceiveJob waiting 10 seconds for a request and CheckMaintenance sleeping 10
        /// seconds. Any other exception is turned into Maintenance and the loop carries on with the
        /// next pass.
        /// </summary>
        private async Task RunAsync()
        {
            LogInfo("Run", _workerName);

            while (true)
            {
                try
                {
                    // Check worker task state
                    _cancellationToken.ThrowIfCancellationRequested();

                    // Get up-to-date worker meta-data from database
                    Metadata = null;

                    // Process worker state
                    switch (Metadata.Status)
                    {
                        // Builds the VM, or for a non-preheated worker without a pending job moves
                        // straight to Ready without a VM.
                        case WorkerStatus.Create:
                            await CreateWorker();
                            break;

                        // The VM exists; this step waits for the guest to report through KVP that
                        // it has started.
                        case WorkerStatus.Creating:
                            await EnsureWorkerStarted();
                            break;

                        // Reserved is handled exactly like Ready: the worker keeps waiting for a
                        // job request addressed to its WorkerId.
                        case WorkerStatus.Ready:
                        case WorkerStatus.Reserved:
                            await ReceiveJob();
                            break;

                        // StartJob has been sent to the guest; this step waits for the job-started
                        // event or checks the job status after the timeout.
                        case WorkerStatus.StartingJob:
                            await EnsureJobStarted();
                            break;

                        // Blocks for up to the job timeout plus one minute while the performance
                        // counters are sampled, then recycles the VM.
                        case WorkerStatus.Busy:
                            await EnsureJobFinished();
                            break;

                        // Deletes the VM and its directory, then returns to Create unless the
                        // deletion put the worker into Maintenance.
                        case WorkerStatus.Recreate:
                            await RecreateWorker();
                            break;

                        // Each pass sleeps 10 seconds; after the backoff the worker moves to
                        // Recreate.
                        case WorkerStatus.Maintenance:
                            await CheckMaintenance();
                            break;

                        // Deletes the VM and parks the worker in Maintenance, so after the backoff
                        // it is recreated like any worker in Maintenance.
                        case WorkerStatus.Off:
                            await TurnOffWorker();
                            break;

                        // A status value with no handler is treated like any other failure and
                        // recorded as the last error.
                        default:
                            // Fatal error, worker entered unknown state
                            await this.EnableMaintenance("Unknown status: " + Metadata.Status.ToString(), null);
                            break;
                    }
                }
                catch (OperationCanceledException ex)
                {
                    // Reached both from ThrowIfCancellationRequested and from handler delays that
                    // take the token, because TaskCanceledException derives from
                    // OperationCanceledException.
                    LogError("Terminating worker state loop: {0}", ex.Message);

                    // Worker was terminated
                    await Terminate();
                    return;
                }
                catch (Exception ex)
                {
                    // Other failures are logged in full and recorded; the next pass then reloads
                    // the row and runs the Maintenance handler.
                    LogError("Global unhandled RunAsync error: {0}", ex.ToString());
                    await this.EnableMaintenance("Global unhandled RunAsync error", ex);
                }
            }
        }

        /// <summary>
        /// A started worker is stopped by cancelling its loop, whose cancellation branch calls
        /// Terminate; a worker that never started is terminated right here. In both cases the
        /// method returns before the VM is gone.
        /// </summary>
        public void Delete()
        {
            LogInfo("Deleting worker from cloud.");

            lock (_startedLock)
            {
                if (_started)
                {
                    // Cancel Run() loop
                    if (_cancellationTokenSource != null)
                    {
                        // Cancel comes before Dispose so the loop sees the cancellation; the
                        // source is nulled so a second Delete reaches the branch that only logs.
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
                    // Marking the worker as started keeps a later Start from launching a loop for
                    // a worker that is being removed.
                    _started = true;

                    // Not started - terminate immediately
                    _ = Terminate();

                    LogInfo("Worker was not started - just remove it from the underlying cloud.");
                }
            }
        }

        /// <summary>
        /// Removes the VM and its directory first and the database row last. DeleteWorkerInternal
        /// reports its own failures through EnableMaintenance and returns normally, so the row is
        /// removed even when the VM or its directory could not be deleted. Anything thrown is only
        /// logged.
        /// </summary>
        private async Task Terminate()
        {
            LogInfo("Terminating worker");

            try
            {
                // Delete underlying VM
                await DeleteWorkerInternal();

                // Delete metadata database entry
                LogInfo("Delete metadata");
                // When the loop never ran, DeleteMetadata loads the row itself before removing it.
                DeleteMetadata();

                LogInfo("Worker terminated");
            }
            catch (Exception ex)
            {
                LogError("Error terminating worker: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Snapshots the configuration into the metadata, then either leaves a non-preheated worker
        /// without a VM in Ready or builds the VM, waits for Linux KVP, sends the connection items
        /// and moves to Creating. Failures lead to Maintenance, Recreate or RevertToDefaultWorker.
        /// </summary>
        private async Task CreateWorker()
        {
            // Generate unique WorkerId
            if (Metadata.WorkerId == null)
            {
                // The id is generated only while none is stored, so it survives recreation;
                // ReceiveJob replaces it with the id carried by a job request.
                Metadata.WorkerId = Guid.NewGuid().ToString("N");
            }

            // Initialize metadata variables with configuration values
            Metadata.Preheated = this.Configuration.Preheated;
            // These copies are what IsConfigurationChanged compares against; ImageOsType is copied
            // as well but is not part of that comparison.
            Metadata.Generation = this.Configuration.Generation;
            Metadata.RamMB = this.Configuration.RamMB;
            Metadata.CpuCount = this.Configuration.CpuCount;
            Metadata.NestedVirtualizationEnabled = this.Configuration.NestedVirtualizationEnabled;
            Metadata.ImagePath = this.Configuration.ImagePath;
            Metadata.ImageOsType = this.Configuration.ImageOsType;
            Metadata.ImageDirectory = this.Configuration.ImageDirectory;
            Metadata.WorkerDirectory = this.Configuration.WorkerDirectory;
            Metadata.MaxIOPS = this.Configuration.MaxIOPS;
            Metadata.MaxRamMB = this.Configuration.MaxRamMB;
            Metadata.NetworkVlan = this.Configuration.NetworkVlan;
            Metadata.VmqEnabled = this.Configuration.VmqEnabled;
            Metadata.DisableNetbios = this.Configuration.DisableNetbios;
            Metadata.MacAddressSpoofingEnabled = this.Configuration.MacAddressSpoofingEnabled;
            Metadata.NetworkSwitchName = this.Configuration.NetworkSwitchName;
            Metadata.IpAddress = this.Configuration.IpAddress;
            Metadata.SubnetMask = this.Configuration.SubnetMask;
            Metadata.DefaultGateway = this.Configuration.DefaultGateway;
            Metadata.DnsServerPrimary = this.Configuration.DnsServerPrimary;
            Metadata.DnsServerSecondary = this.Configuration.DnsServerSecondary;

            // Reset counters
            Metadata.SampleCounter = 0;
            // Performance totals and averages start from zero for the new VM;
            // PollPerformanceCounters uses SampleCounter as the running-average count, so the
            // first sample becomes the average.
            Metadata.NetworkReceivedBytesTotal = 0;
            Metadata.NetworkReceivedBytesSecAvg = 0;
            Metadata.NetworkReceivedBytesSecMax = 0;
            Metadata.NetworkSentBytesTotal = 0;
            Metadata.NetworkSentBytesSecAvg = 0;
            Metadata.NetworkSentBytesSecMax = 0;
            Metadata.DiskSizeBytesTotal = 0;
            Metadata.DiskReadBytesTotal = 0;
            Metadata.DiskReadBytesSecMax = 0;
            Metadata.DiskReadBytesSecAvg = 0;
            Metadata.DiskReadIopsMax = 0;
            Metadata.DiskReadIopsAvg = 0;
            Metadata.DiskWriteBytesTotal = 0;
            Metadata.DiskWriteBytesSecMax = 0;
            Metadata.DiskWriteBytesSecAvg = 0;
            Metadata.DiskWriteIopsMax = 0;
            Metadata.DiskWriteIopsAvg = 0;
            Metadata.CpuGuestRunTimeAvg = 0;
            Metadata.MemoryGuestVisibleMbytesAvg = 0;
            Metadata.MemoryGuestVisibleMbytesMax = 0;
            Metadata.MemoryPressureAvg = 0;
            Metadata.MemoryPressureMax = 0;

            // Saved before the slow Hyper-V work, because the next pass of RunAsync reloads the
            // row and an unsaved snapshot or WorkerId would be lost if creation throws.
            SaveMetadata();

            // Example: a non-preheated worker goes Create to Ready with no VM; when ReceiveJob
            // gets a job it sets CreateIdleWorker and returns to Create, and this check then lets
            // the VM be built.
            if (!Configuration.Preheated && !Metadata.CreateIdleWorker)
            {
                LogInfo("Non-preheated worker has not been created - transitioning to Ready state.");

                // Create non-preheated VM
                await SetStatus(WorkerStatus.Ready);
                return;
            }

            // Create preheated VM
            LogInfo("Create worker");
            try
            {
                LogInfo("Creating virtual machine");

                // Prepend image directory if path is not absolute
                int vmCreateGeneration = 0;
                // A relative image path is resolved against the image directory, for example
                // "base.vhdx" with directory "D:\Images" becomes "D:\Images\base.vhdx"; a rooted
                // path is used as it is.
                string vmCreateRootVhdPath = this.Configuration.ImagePath;
                if (!Path.IsPathRooted(vmCreateRootVhdPath))
                {
                    vmCreateRootVhdPath = Path.Combine(this.Configuration.ImageDirectory, this.Configuration.ImagePath);
                }

                // Create VM
                await HyperVUtility.CreateVirtualMachine(
                    _workerName,
                    this.Configuration.Generation,
                    this.Configuration.RamMB,
                    this.Configuration.CpuCount,
                    this.Configuration.NestedVirtualizationEnabled,
                    vmCreateRootVhdPath,
                    vmCreateGeneration,
                    this.Configuration.VmqEnabled,
                    this.Configuration.NetworkVlan,
                    this.Configuration.NetworkSwitchName,
                    this.Configuration.MacAddressSpoofingEnabled,
                    this.Configuration.WorkerDirectory,
                    this.Configuration.MaxIOPS,
                    this.Configuration.MaxRamMB,
                    _cancellationToken);
            }
            catch (Exception ex)
            {
                // A partly built VM is left in place; Maintenance later moves to Recreate, whose
                // deletion step clears it before another attempt.
                await this.EnableMaintenance("Cannot create worker VM", ex);
                return;
            }

            // Send data to VM
            try
            {
                // Only Linux images wait for the guest to report a non-empty OSName through KVP
                // before any items are added; other images receive the items right after creation.
                if (this.Configuration.ImageOsType == "Linux")
                {
                    LogInfo("Waiting for Linux KVP service");

                    bool kvpReady = false;

                    // Wait for 'custom image' or 'CreateIdleWorker' job to finish
                    TaskCompletionSource<string> tcsWorkerDecommissioned = null;
                    // For a custom-image or idle-worker build, the wait also ends early when
                    // AppHost reports that this WorkerId was decommissioned.
                    if (this.Metadata.CustomImage || this.Metadata.CreateIdleWorker)
                    {
                        tcsWorkerDecommissioned = cloud.AppHost.WorkerDecommissioned(this.Metadata.WorkerId, _cancellationToken);
                    }

                    // Wait while worker receives job assignment request
                    DateTime expiryTime = DateTime.Now.AddSeconds(cloud.GetJobStartTimeout());
                    // Each round lasts about one second, so the wait runs for GetJobStartTimeout
                    // seconds of local clock time at most.
                    while (DateTime.Now < expiryTime)
                    {
                        // Check if OS details are missing - most likely Linux KVP is not receiving data yet
                        try
                        {
                            // The empty catch treats a failed KVP read as not ready yet, so the
                            // loop keeps polling until the deadline instead of failing.
                            Dictionary<string, string> kvpItems = HyperVUtility.GetVMAddedKVPItems(_workerName);
                            if (kvpItems.ContainsKey("OSName") && !string.IsNullOrEmpty(kvpItems["OSName"]))
                            {
                                LogInfo("Linux KVP service is ready");
                                kvpReady = true;
                                break;
                            }
                        }
                        catch
                        {
                        }

                        // The delay takes the worker token, so Delete ends this wait with an
                        // OperationCanceledException that reaches RunAsync.
                        List<Task> tasks = new List<Task> { Task.Delay(TimeSpan.FromSeconds(1), _cancellationToken) };

                        // Wait for the job to be started
                        if (tcsWorkerDecommissioned != null)
                        {
                            tasks.Add(tcsWorkerDecommissioned.Task);
                        }

                        // WhenAny returns the first task to finish without throwing, so the
                        // comparison below tells a decommission apart from a plain one-second
                        // tick.
                        var task = await Task.WhenAny(tasks.ToArray());

                        // Custom image: check for decommission job or timeout
                        if (tcsWorkerDecommissioned != null && task == tcsWorkerDecommissioned.Task)
                        {
                            LogInfo("Job finished or worker decommissioned before non-preheated worker's KVP started");

                            // Leaving the loop here with kvpReady still false sends the worker
                            // down the revert path below.
                            tcsWorkerDecommissioned.TrySetCanceled();
                            break;
                        }
                    }

                    // Without the OSName item the guest is assumed unable to read KVP, so no items
                    // are sent and the VM is rebuilt.
                    if (kvpReady)
                    {
                        LogInfo("Linux guest KVP service started.");
                    }
                    else
                    {
                        // Recreate worker again using default image
                        if (this.Metadata.CustomImage || this.Metadata.CreateIdleWorker)
                        {
                            LogInfo("Linux guest KVP service has not started (custom image or non-preheated mode).");
                            // tcsWorkerDecommissioned is non-null here because this branch has the
                            // same condition under which it was created.
                            tcsWorkerDecommissioned.TrySetCanceled();

                            // Custom image and idle-worker builds fall back to the default image
                            // and settings instead of retrying the same image.
                            await RevertToDefaultWorker();
                            return;
                        }

                        // KVP data was not received, most likely Linux KVP service did not start.
                        LogInfo("Linux guest KVP service has not started.");
                        // A default-image VM is simply rebuilt with the same settings.
                        await SetStatus(WorkerStatus.Recreate);
                        return;
                    }
                }

                LogInfo("Sending 'LandeDexUrl' and NIC parameters to virtual machine through KVP");

                // LandedexUrl is sent every time; the network items depend on whether a static
                // address is configured.
                var kvpItemsToSend = new Dictionary<string, string>
                {
                    { "LandedexUrl", AppSettings.LandeDexUrl }
                };

                // A non-empty IpAddress selects static addressing and sends mask, gateway and
                // primary DNS; the secondary DNS goes only when set, and DisableNetbios is sent as
                // the text of the boolean, "True" or "False".
                if (!string.IsNullOrEmpty(Configuration.IpAddress))
                {
                    kvpItemsToSend["NetworkIpAddress"] = Configuration.IpAddress;
                    kvpItemsToSend["NetworkSubnetMask"] = Configuration.SubnetMask;
                    kvpItemsToSend["NetworkDefaultGateway"] = Configuration.DefaultGateway;
                    kvpItemsToSend["NetworkDnsServerPrimary"] = Configuration.DnsServerPrimary;
                    if (!string.IsNullOrEmpty(Configuration.DnsServerSecondary))
                    {
                        kvpItemsToSend["NetworkDnsServerSecondary"] = Configuration.DnsServerSecondary;
                    }

                    kvpItemsToSend["NetworkDisableNetbios"] = Configuration.DisableNetbios.ToString();
                }
                else
                {
                    // Without a static address the guest receives only the DynamicIP flag.
                    kvpItemsToSend["DynamicIP"] = "true";
                }

                // EnsureJobFinished removes exactly these keys, plus WorkerId and StartJob, before
                // exporting a snapshot, so the two key lists have to change together.
                HyperVUtility.AddKVPItems(_workerName, kvpItemsToSend);
            }
            catch (Exception ex)
            {
                await this.EnableMaintenance("Error sending 'LandeDexUrl' and NIC parameters KVP item to worker VM", ex);
                return;
            }

            // Creating hands over to EnsureWorkerStarted on the next pass.
            await SetStatus(WorkerStatus.Creating);
        }

        /// <summary>
        /// Polls the guest's KVP items once a second for WorkerStarted equal to "true" in any
        /// letter case, up to GetJobStartTimeout seconds. A started VM gets its IOPS limit and then
        /// either StartJob (custom image or idle-worker build) or Ready; a VM that never reports
        /// falls back to the default image or is recreated.
        /// </summary>
        private async Task EnsureWorkerStarted()
        {
            LogInfo("Waiting for {0} seconds while created worker is online...", cloud.GetJobStartTimeout());

            bool workerStarted = false;

            // Wait for 'custom image' or 'CreateIdleWorker' job to finish
            TaskCompletionSource<string> tcsWorkerDecommissioned = null;
            if (this.Metadata.CustomImage || this.Metadata.CreateIdleWorker)
            {
                // A custom or idle-worker job that ends before the guest starts also ends this
                // wait.
                tcsWorkerDecommissioned = cloud.AppHost.WorkerDecommissioned(this.Metadata.WorkerId, _cancellationToken);
            }

            // Wait while worker receives job assignment request
            DateTime expiryTime = DateTime.Now.AddSeconds(cloud.GetJobStartTimeout());
            // Unlike the Linux wait in CreateWorker, a failed KVP read here is not caught, so it
            // ends the step and RunAsync moves the worker to Maintenance.
            while (DateTime.Now < expiryTime)
            {
                Dictionary<string, string> kvpItems = null;
                if (Configuration.ImageOsType == "Linux")
                {
                    // Linux images are read through the Linux-specific KVP reader, others through
                    // the general one.
                    kvpItems = HyperVUtility.GetLinuxVMAddedKVPItems(_workerName);
                }
                else
                {
                    kvpItems = HyperVUtility.GetVMAddedKVPItems(_workerName);
                }

                // Both the key and the value are checked, so a WorkerStarted item holding any
                // other value keeps the wait going.
                if (kvpItems.ContainsKey("WorkerStarted") && kvpItems["WorkerStarted"].Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    this.LogInfo("Received KVP item that worker has started");
                    workerStarted = true;
                    break;
                }

                List<Task> tasks = new List<Task> { Task.Delay(TimeSpan.FromSeconds(1), _cancellationToken) };

                // Wait for the job to be started
                if (tcsWorkerDecommissioned != null)
                {
                    tasks.Add(tcsWorkerDecommissioned.Task);
                }

                var task = await Task.WhenAny(tasks.ToArray());

                // Custom image: check for decommission job or timeout
                if (tcsWorkerDecommissioned != null && task == tcsWorkerDecommissioned.Task)
                {
                    // Breaking out with workerStarted still false leads to the revert branch
                    // below.
                    LogInfo("Job finished or worker decommissioned before non-preheated worker started");
                    break;
                }
            }

            if (workerStarted)
            {
                // Set IOPS limit
                if (Metadata.MaxIOPS > 0)
                {
                    // A MaxIOPS of zero skips the update and leaves the disk without this limit.
                    Trace.TraceInformation("Updating virtual machine disk IOPS to {0}", Metadata.MaxIOPS);

                    try
                    {
                        // A failed IOPS update is only logged; the worker still goes on to Ready
                        // or StartingJob.
                        await HyperVUtility.UpdateVirtualMachineIOPS(_workerName, Metadata.MaxIOPS, _cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        LogError("Cannot update virtual machine IOPS: {0}", ex.ToString());
                    }
                }

                // Refresh image from non-preheated mode or a job has been assigned after worker started
                if (Metadata.CustomImage || this.Metadata.CreateIdleWorker)
                {
                    // The job was accepted before this VM was built, so the guest is told to start
                    // it as soon as it reports in; the WorkerId item lets the guest pick up the
                    // assigned id.
                    try
                    {
                        LogInfo("Sending 'StartJob' to virtual machine through KVP");
                        HyperVUtility.AddKVPItems(_workerName, new Dictionary<string, string>
                        {
                            { "WorkerId", Metadata.WorkerId },
                            { "StartJob", "true" }
                        });

                        await SetStatus(WorkerStatus.StartingJob);
                    }
                    catch (Exception ex)
                    {
                        // tcsWorkerDecommissioned is non-null here because this branch carries the
                        // same condition under which it was created.
                        LogError("Error starting worker job: {0}", ex.Message);

                        // Cancel custom image event handler
                        tcsWorkerDecommissioned.TrySetCanceled();

                        await RevertToDefaultWorker();
                    }
                }
                else
                {
                    // A plain preheated build goes to Ready and waits for its first job.
                    await SetStatus(WorkerStatus.Ready);
                }
            }
            else if (this.Metadata.CustomImage || this.Metadata.CreateIdleWorker)
            {
                // Recreate worker again using default image
                LogError("Worker VM has not started (custom image or non-preheated mode).");
                // tcsWorkerDecommissioned is non-null here because the branch condition matches
                // the one that created it.
                tcsWorkerDecommissioned.TrySetCanceled();

                await RevertToDefaultWorker();
            }
            else
            {
                // Worker has not started in time, recreate
                LogError("Worker VM has not started.");
                // A default-image VM that never reported in is deleted and built again.
                await SetStatus(WorkerStatus.Recreate);
            }
        }

        /// <summary>
        /// One pass waits up to 10 seconds for a job request for this WorkerId; RunAsync calls it
        /// again on every pass while the status stays Ready or Reserved. A request leads to Create,
        /// Recreate or StartingJob; a quiet pass rebuilds the VM only if the configuration changed.
        /// </summary>
        private async Task ReceiveJob()
        {
            // Send worker availability message once
            if (!this.statusSignaled)
            {
                // statusSignaled is cleared by SetStatus on each status change, so the
                // availability update runs once per stay in Ready rather than every 10 seconds.
                LogInfo("Ready");
                this.statusSignaled = true;

                await cloud.AppHost.UpdateCloudAvailability(cloud.Configuration.BuildCloudId,
                    cloud.GetAvailableWorkers(), cloud.GetBusyWorkers());
            }

            // Wait while worker receives job assignment request
            TaskCompletionSource<HostAgentJobRequest> tcsRequestReceived = cloud.AppHost.JobRequestReceived(Metadata.WorkerId, _cancellationToken);
            // WhenAny does not throw when the cancelled delay finishes first; that case is caught
            // by the IsCanceled check below and by the loop's next cancellation check.
            var requestReceivedTask = tcsRequestReceived.Task;
            var task = await Task.WhenAny(requestReceivedTask, Task.Delay(TimeSpan.FromSeconds(10), _cancellationToken));

            if (task == requestReceivedTask)
            {
                // Received job message
                string workerId = requestReceivedTask.Result.WorkerId;
                // Every value the job needs is taken from the request message and saved into the
                // metadata before any transition.
                string jobId = requestReceivedTask.Result.JobId;
                int jobTimeout = requestReceivedTask.Result.JobTimeout;
                string jobName = requestReceivedTask.Result.JobName;
                string imageName = requestReceivedTask.Result.ImageName;
                string workerConfig = requestReceivedTask.Result.WorkerConfig;

                LogInfo("Received job message: WorkerId={0}, JobId={1}, JobName={2}, JobTimeout={3}, ImageName={4}", workerId, jobId, jobName, jobTimeout, imageName);

                // The request's WorkerId replaces the stored one, and later KVP items and AppHost
                // waits use it.
                Metadata.WorkerId = workerId;
                Metadata.JobId = jobId;
                Metadata.JobTimeout = jobTimeout;
                Metadata.JobName = jobName;
                Metadata.MaxDiskSizeQuotaMb = requestReceivedTask.Result.MaxDiskSizeMb;
                Metadata.MaxIncomingTrafficQuotaMb = requestReceivedTask.Result.MaxIncomingTrafficMb;
                Metadata.MaxOutgoingTrafficQuotaMb = requestReceivedTask.Result.MaxOutgoingTrafficMb;
                // Saved here because the branches below change status, and the next pass reloads
                // the row.
                SaveMetadata();

                // Apply image from the job message
                string imagePath = null;
                string imageOsType = null;
                // An empty image name leaves imagePath null, which counts as "same image" in the
                // custom-image test below.
                if (!string.IsNullOrEmpty(imageName))
                {
                    imagePath = cloud.GetImagePath(imageName);
                    imageOsType = cloud.GetImageOsType(imageName);
                }

                // Image/config has been requested or non-preheated worker
                if (!this.Configuration.Preheated)
                {
                    // If a new job has been assigned to a new idle worker it cannot be used thus it needs to be deleted.
                    Metadata.CreateIdleWorker = true;
                    // With CreateIdleWorker set, CreateWorker builds the VM instead of going back
                    // to Ready, and EnsureWorkerStarted later sends StartJob.
                    SaveMetadata();

                    if (!string.IsNullOrEmpty(imageName))
                    {
                        // Changing the configuration directly is enough, because CreateWorker
                        // copies it into the metadata before building the VM.
                        Configuration.ImagePath = cloud.GetImagePath(imageName);
                        Configuration.ImageOsType = cloud.GetImageOsType(imageName);
                    }

                    LogInfo("A new {0} job has been assigned to idle worker. Creating worker...", jobName);
                    // Create builds the VM on the next pass of the loop.
                    await SetStatus(WorkerStatus.Create);
                }
                else if ((imagePath != null && !imagePath.Equals(Metadata.ImagePath, StringComparison.OrdinalIgnoreCase)) || !string.IsNullOrEmpty(workerConfig))
                {
                    // Reached when the requested image path differs from the current one, ignoring
                    // letter case, or when any config text is supplied, so the same image plus
                    // "MaxRamMB=4096" still rebuilds the VM.
                    Metadata.CustomImage = true;
                    SaveMetadata();

                    // The image settings change only when both the path and the OS type were
                    // resolved.
                    if (imagePath != null && imageOsType != null)
                    {
                        this.Configuration.ImagePath = imagePath;
                        this.Configuration.ImageOsType = imageOsType;
                    }

                    // Parse Custom config
                    // Config: 'MaxRamMB = 4096, MaxIOPS=8000, VmqEnabled = true, NestedVirtualizationEnabled = true'
                    if (!string.IsNullOrEmpty(workerConfig))
                    {
                        // Entries are split on ',' or ';' and then on '=', and the property name
                        // is trimmed. Example: "MaxRamMB = 4096, VmqEnabled = true" yields
                        // MaxRamMB with " 4096" and VmqEnabled with " true"; int.Parse and
                        // bool.Parse accept the surrounding spaces. An entry without '=' or with
                        // an unparsable value throws, and RunAsync then moves the worker to
                        // Maintenance.
                        var parts = from p in workerConfig.Split(',', ';')
                                    select p.Trim().Split('=');

                        foreach (var part in parts)
                        {
                            // The lookup is case-sensitive by default, so a misspelled or wrongly
                            // cased name is silently ignored.
                            var prop = typeof(WorkerConfiguration).GetProperty(part[0].Trim());
                            if (prop != null)
                            {
                                // Only numeric and boolean VM settings can be supplied by a job;
                                // paths, switch and network settings stay as configured on the host
                                object value = null;
                                if (prop.PropertyType == typeof(bool))
                                {
                                    value = bool.Parse(part[1]);
                                }
                                else if (prop.PropertyType == typeof(int))
                                {
                                    value = int.Parse(part[1]);
                                }

                                if (value != null)
                                {
                                    prop.SetValue(this.Configuration, value);
                                }
                            }
                        }
                    }

                    // Recreate deletes the current VM, and Create then builds it with the changed
                    // configuration.
                    LogInfo("Custom worker image/config has been supplied: {0}. Re-creating worker...", imageName);
                    // Recreate worker again using custom image
                    await SetStatus(WorkerStatus.Recreate);
                }
                else
                {
                    // Preheated mode with the same image started a job
                    // Ready to go here - send 'Job ready' command
                    try
                    {
                        // The VM already runs the requested image, so the guest only needs the
                        // WorkerId and the StartJob flag.
                        LogInfo("Sending 'StartJob' to virtual machine through KVP");

                        HyperVUtility.AddKVPItems(_workerName, new Dictionary<string, string>
                        {
                            { "WorkerId", Metadata.WorkerId },
                            { "StartJob", "true" }
                        });

                        await SetStatus(WorkerStatus.StartingJob);
                    }
                    catch (Exception ex)
                    {
                        // A failed KVP write leaves the job unstarted on this VM, so the VM is
                        // rebuilt with unchanged settings.
                        LogError("Error starting worker job via KVP: {0}", ex.Message);
                        await SetStatus(WorkerStatus.Recreate);
                    }
                }
            }
            else if (IsConfigurationChanged())
            {
                // This check runs only on a quiet pass, so a configuration change never interrupts
                // a request that has arrived; the pending request wait is cancelled before the
                // rebuild.
                LogInfo("Worker configuration changed. Re-creating worker...");
                tcsRequestReceived.TrySetCanceled();
                await SetStatus(WorkerStatus.Recreate);
            }
            else if (task.IsCanceled)
            {
                // Just to release resources
                tcsRequestReceived.TrySetCanceled();
            }
        }

        /// <summary>
        /// Waits for the job-started event, a decommission or the rest of the start timeout,
        /// whichever comes first. After a timeout the job status from AppHost decides: "running"
        /// moves to Busy, "queued" counts as a failed start, and any other status counts as already
        /// finished. Each failure path recycles the VM, reverting custom or idle-worker builds to
        /// the defaults.
        /// </summary>
        private async Task EnsureJobStarted()
        {
            LogInfo("Waiting worker for {0} seconds to start a job...", cloud.GetJobStartTimeout());

            string jobId = Metadata.JobId;
            // The deadline counts from when StartingJob was set, so a reloaded worker waits only
            // for what is left; example: a 300-second timeout with the status set 120 seconds ago
            // waits 180 seconds.
            TimeSpan interval = Metadata.StatusUpdated.AddSeconds(cloud.GetJobStartTimeout()) - DateTime.Now;
            // A deadline already in the past gives a zero delay, so the job status is checked at
            // once.
            int intervalMs = interval.TotalMilliseconds > 0 ? Convert.ToInt32(interval.TotalMilliseconds) : 0;
            var tcsJobStartedOrWorkerJobStarted = cloud.AppHost.WorkerJobStarted(Metadata.WorkerId, _cancellationToken);
            var tcsWorkerDecommissioned = cloud.AppHost.WorkerDecommissioned(Metadata.WorkerId, _cancellationToken);
            var jobStartedOrWorkerJobStartedTask = tcsJobStartedOrWorkerJobStarted.Task;
            var workerDecommissionedTask = tcsWorkerDecommissioned.Task;
            var task = await Task.WhenAny(jobStartedOrWorkerJobStartedTask, workerDecommissionedTask, Task.Delay(intervalMs, _cancellationToken));

            if (task == jobStartedOrWorkerJobStartedTask)
            {
                // Job/custom image/config is started successfully
                LogInfo("Job {0} has started successfully.", jobId);
                // Busy hands over to EnsureJobFinished, which measures the job timeout from this
                // new StatusUpdated.
                await SetStatus(WorkerStatus.Busy);
            }
            else if (task == workerDecommissionedTask)
            {
                // Job/worker is decommissioned while being started
                LogInfo("Job {0} has finished or worker decommissioned while being started.", jobId);

                // Cancel job started and timeout tasks
                tcsJobStartedOrWorkerJobStarted.TrySetCanceled();

                // Custom image and idle-worker builds return to the default image; others are
                // rebuilt with the same settings.
                if (Metadata.CustomImage || Metadata.CreateIdleWorker)
                {
                    // Revert back to the default image
                    await RevertToDefaultWorker();
                }
                else
                {
                    await SetStatus(WorkerStatus.Recreate);
                }
            }
            else
            {
                // If the status query fails, the "queued" default sends the worker down the
                // start-failure branch.
                string jobStatus = "queued";
                try
                {
                    // This query runs only after the wait ends without the job-started event or a
                    // decommission.
                    jobStatus = await cloud.AppHost.GetJobStatus(jobId);
                    LogInfo("Job {0} status is '{1}'", jobId, jobStatus);
                }
                catch (Exception ex)
                {
                    LogError("Error reading job {0} status: {1}", jobId, ex.Message);
                }

                // The job started even though the event was not observed in time, so the worker
                // still goes to Busy.
                if (jobStatus == "running")
                {
                    // Job/custom image/config is started successfully
                    LogInfo("Job {0} has started successfully (after checking job status).", jobId);

                    // Cancel job started and timeout tasks
                    tcsJobStartedOrWorkerJobStarted.TrySetCanceled();

                    await SetStatus(WorkerStatus.Busy);
                }
                else if (jobStatus != "queued")
                {
                    // The VM is recycled here exactly as after a normal job end, but no
                    // performance counters are sent.
                    LogInfo("Job {0} has finished within check interval (after checking job status). Reverting worker...", jobId);

                    // Cancel job started and timeout tasks
                    tcsJobStartedOrWorkerJobStarted.TrySetCanceled();
                    tcsWorkerDecommissioned.TrySetCanceled();

                    if (Metadata.CustomImage || Metadata.CreateIdleWorker)
                    {
                        // Revert back to the default image
                        await RevertToDefaultWorker();
                    }
                    else
                    {
                        await SetStatus(WorkerStatus.Recreate);
                    }
                }
                else
                {
                    // Job/custom image/config is not started in timeout
                    // Most likely there was an error with worker or VM performance is low thus guest OS did not start job
                    LogError("Guest OS has not started job {0} in {1} seconds. Re-creating worker...", jobId, cloud.GetJobStartTimeout());

                    // Cancel job started and timeout tasks
                    tcsJobStartedOrWorkerJobStarted.TrySetCanceled();
                    tcsWorkerDecommissioned.TrySetCanceled();

                    if (Metadata.CustomImage || Metadata.CreateIdleWorker)
                    {
                        // Revert back to the default image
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
        /// Waits for a decommission or for the job timeout plus one minute while counters are
        /// sampled, then sends the counters, exports a snapshot when the decommission supplied a
        /// name, and recycles the VM. Every path that returns normally ends in Recreate, so a VM
        /// never runs a second job.
        /// </summary>
        private async Task EnsureJobFinished()
        {
            string jobId = Metadata.JobId;
            int jobTimeout = Metadata.JobTimeout;
            // The deadline counts from when Busy was set; example: a 60-minute timeout with Busy
            // set at 10:00 waits until 11:01. A deadline already past skips the wait but still
            // sends counters and recycles.
            var interval = Metadata.StatusUpdated.AddMinutes(jobTimeout + 1) - DateTime.Now;

            LogInfo("Ensure job {0} has finished in {1} minutes...", jobId, jobTimeout);

            // Start polling performance counters
            CancellationTokenSource countersCancellationTokenSource = new CancellationTokenSource();
            // The poller has its own cancellation source, not the worker token, so it keeps
            // sampling until it is stopped explicitly below.
            var performanceCountersTask = Task.Run(() => PollPerformanceCounters(countersCancellationTokenSource.Token));

            string snapshotName = null;
            // A cancelled worker token finishes the delay as cancelled without throwing, so
            // cancellation takes the not-finished branch and the rest of the method still runs.
            if (interval.TotalMilliseconds > 0)
            {
                // Wait until the job finishes or the worker is decommissioned
                var tcsWorkerDecommissioned = cloud.AppHost.WorkerDecommissioned(Metadata.WorkerId, _cancellationToken);
                var workerDecommissionedTask = tcsWorkerDecommissioned.Task;

                var task = await Task.WhenAny(workerDecommissionedTask, Task.Delay(interval, _cancellationToken));
                if (task == workerDecommissionedTask)
                {
                    // Job or worker has been decommissioned within estimated time
                    LogInfo("Job {0} has finished or worker decommissioned. Reverting worker...", jobId);

                    // The decommission result carries the snapshot name; a cancelled or faulted
                    // task leaves snapshotName null and no export happens.
                    if (workerDecommissionedTask.IsCompletedSuccessfully)
                    {
                        snapshotName = workerDecommissionedTask.Result;
                    }
                }
                else
                {
                    LogError("Job {0} has not finished in {1} minutes. Reverting worker...", jobId, jobTimeout);
                    tcsWorkerDecommissioned.TrySetCanceled();
                }
            }

            // Stop polling performance counters
            countersCancellationTokenSource.Cancel();
            // Awaiting the poller ensures its last save is done before the shared metadata
            // counters are read and sent.
            await performanceCountersTask;

            // Send job performance counters to Host
            await SendJobPerformanceCounters();

            // Export snapshot
            if (!string.IsNullOrWhiteSpace(snapshotName))
            {
                // Snapshots are written to the images directory; without one the export is skipped
                // with a warning.
                string snapshotDirectory = cloud.HyperVSettings.Images.Directory;

                if (!string.IsNullOrEmpty(snapshotDirectory))
                {
                    // Example: directory "D:\Images" and name "snap01" give "D:\Images\snap01".
                    string snapshotPath = Path.Combine(snapshotDirectory, snapshotName);

                    LogInfo("Exporting VM to '{0}'", snapshotPath);

                    try
                    {
                        // Remove KVP items before export
                        List<string> kvpToRemove = new List<string> { "LandedexUrl", "WorkerId", "StartJob" };
                        // The removed keys mirror what CreateWorker and the StartJob messages
                        // added, chosen by the same IpAddress and secondary DNS tests.
                        if (!string.IsNullOrEmpty(Configuration.IpAddress))
                        {
                            kvpToRemove.AddRange(new[] { "NetworkIpAddress", "NetworkSubnetMask", "NetworkDefaultGateway", "NetworkDnsServerPrimary", "NetworkDisableNetbios" });
                            if (!string.IsNullOrEmpty(Configuration.DnsServerSecondary))
                            {
                                kvpToRemove.Add("NetworkDnsServerSecondary");
                            }
                        }
                        else
                        {
                            kvpToRemove.Add("DynamicIP");
                        }

                        HyperVUtility.RemoveKVPItems(_workerName, kvpToRemove.ToArray());
                        // A fixed five-second pause between removing the items and the export; it
                        // does not take the cancellation token.
                        await Task.Delay(TimeSpan.FromSeconds(5));

                        // Export VM
                        await HyperVUtility.ExportVirtualMachine(_workerName, snapshotPath, _cancellationToken);

                        LogInfo("VM exported to '{0}'", snapshotName);
                    }
                    catch (Exception ex)
                    {
                        // A failed export is only logged, and the worker is still recycled below.
                        LogError("Error exporting VM to '{0}' snapshot: {1}", snapshotName, ex.Message);
                    }
                }
                else
                {
                    LogWarning("Snapshot was not created as images directory not configured.");
                }
            }

            // Custom image and idle-worker builds return to the default image; others are rebuilt
            // with unchanged settings.
            if (Metadata.CustomImage || Metadata.CreateIdleWorker)
            {
                await RevertToDefaultWorker();
            }
            else
            {
                await SetStatus(WorkerStatus.Recreate);
            }
        }

        /// <summary>
        /// Restores the image, CPU count, nested virtualization, RAM, maximum RAM and MAC spoofing
        /// from the cloud's settings; any other configuration value keeps its current value. It
        /// then clears the custom-image and idle-worker flags and schedules a rebuild.
        /// </summary>
        private async Task RevertToDefaultWorker()
        {
            // Revert back to default image
            Configuration.ImagePath = cloud.GetDefaultImagePath();
            Configuration.ImageOsType = cloud.GetDefaultImageOsType();

            // Revert back to default VM config
            Configuration.CpuCount = cloud.HyperVSettings.VmConfiguration.CpuCores;
            Configuration.NestedVirtualizationEnabled = cloud.HyperVSettings.VmConfiguration.NestedVirtualizationEnabled;
            Configuration.RamMB = cloud.HyperVSettings.VmConfiguration.RamMB;
            // A missing maximum RAM setting becomes 0.
            Configuration.MaxRamMB = cloud.HyperVSettings.VmConfiguration.MaxRamMB.HasValue ? cloud.HyperVSettings.VmConfiguration.MaxRamMB.Value : 0;
            Configuration.MacAddressSpoofingEnabled = cloud.HyperVSettings.Networking.MacAddressSpoofingEnabled;

            // With both flags cleared, the next CreateWorker leaves a non-preheated worker in
            // Ready without a VM and rebuilds a preheated one from the default image.
            Metadata.CustomImage = false;
            Metadata.CreateIdleWorker = false;
            SaveMetadata();

            // Recreate worker again using default image
            await SetStatus(WorkerStatus.Recreate);
        }

        /// <summary>
        /// Maintenance follows even when the deletion failed, because DeleteWorkerInternal then
        /// sets Maintenance itself.
        /// </summary>
        private async Task TurnOffWorker()
        {
            await DeleteWorkerInternal();
            await SetStatus(WorkerStatus.Maintenance);
        }

        private async Task RecreateWorker()
        {
            // Create then rebuilds the VM from the current Configuration.
            await DeleteWorkerInternal();
            // A failed deletion has put the worker in maintenance, which recreates it later
            if (Metadata.Status != WorkerStatus.Maintenance)
            {
                await SetStatus(WorkerStatus.Create);
            }
        }

        /// <summary>
        /// Deletes the Hyper-V VM and then the worker directory with everything in it. A failure at
        /// either stage is recorded through EnableMaintenance and not thrown, so callers check for
        /// the Maintenance status. A failed VM deletion returns before the directory is touched.
        /// </summary>
        private async Task DeleteWorkerInternal()
        {
            LogInfo("Delete worker VM from Hyper-V");

            try
            {
                LogInfo("Deleting virtual machine");
                await HyperVUtility.DeleteVirtualMachine(_workerName, _cancellationToken);
            }
            catch (Exception ex)
            {
                await this.EnableMaintenance("Error deleting VM", ex);
                return;
            }

            try
            {
                // The directory is taken from the current Configuration, not from the one stored
                // in the metadata.
                if (Directory.Exists(Configuration.WorkerDirectory))
                {
                    LogInfo("Deleting virtual machine worker directory");
                    Directory.Delete(Configuration.WorkerDirectory, true);
                }
            }
            catch (Exception ex)
            {
                await this.EnableMaintenance("Error deleting virtual machine worker directory", ex);
            }
        }

        private bool IsConfigurationChanged()
        {
            // True when any setting differs from the values copied into the metadata at creation.
            // A zero or empty configuration value for CPU count, RAM, VLAN, image path, image
            // directory, worker directory or switch name counts as no preference and never
            // triggers a rebuild; example: CpuCount 0 against a stored 4 is no change, 8 against 4
            // is. The network addresses are compared exactly, with two nulls counting as equal.
            return
                !(
                // CPU #
                (this.Configuration.CpuCount == 0 ||
                this.Configuration.CpuCount == this.Metadata.CpuCount) &&
                // Nested virtualization enabled
                this.Configuration.NestedVirtualizationEnabled == this.Metadata.NestedVirtualizationEnabled &&
                // Generation
                this.Configuration.Generation == this.Metadata.Generation &&
                // RAM MB
                (this.Configuration.RamMB == 0 ||
                this.Configuration.RamMB == this.Metadata.RamMB) &&
                (this.Configuration.NetworkVlan == 0 ||
                // VLAN ID
                this.Configuration.NetworkVlan == this.Metadata.NetworkVlan) &&
                // IOPS
                this.Configuration.MaxIOPS == this.Metadata.MaxIOPS &&
                // Max RAM MB
                this.Configuration.MaxRamMB == this.Metadata.MaxRamMB &&
                // Preheated config
                this.Configuration.Preheated == this.Metadata.Preheated &&
                // VMQ config
                this.Configuration.VmqEnabled == this.Metadata.VmqEnabled &&
                // DisableNetbios config
                this.Configuration.DisableNetbios == this.Metadata.DisableNetbios &&
                // MacAddressSpoofingEnabled config
                this.Configuration.MacAddressSpoofingEnabled == this.Metadata.MacAddressSpoofingEnabled &&
                (string.IsNullOrEmpty(this.Configuration.ImagePath) ||
                // Image/ image directory was changed
                this.Configuration.ImagePath == this.Metadata.ImagePath) &&
                (string.IsNullOrEmpty(this.Configuration.ImageDirectory) ||
                // Image/ image directory was changed
                this.Configuration.ImageDirectory == this.Metadata.ImageDirectory) &&
                (string.IsNullOrEmpty(this.Configuration.WorkerDirectory) ||
                // Worker directory was changed
                this.Configuration.WorkerDirectory == this.Metadata.WorkerDirectory) &&
                (string.IsNullOrEmpty(this.Configuration.NetworkSwitchName) ||
                // NetworkSwitchName was changed
                this.Configuration.NetworkSwitchName == this.Metadata.NetworkSwitchName)) ||
                (this.Configuration.IpAddress != this.Metadata.IpAddress ||
                this.Configuration.SubnetMask != this.Metadata.SubnetMask ||
                this.Configuration.DefaultGateway != this.Metadata.DefaultGateway ||
                this.Configuration.DnsServerPrimary != this.Metadata.DnsServerPrimary ||
                this.Configuration.DnsServerSecondary != this.Metadata.DnsServerSecondary);
        }

        /// <summary>
        /// Stores the new status with the current local time and saves the whole row. When entering
        /// Ready it first clears the job fields and the last error, and when entering or leaving
        /// Ready it pushes the available and busy counts to AppHost.
        /// </summary>
        public async Task SetStatus(WorkerStatus status)
        {
            // Setting the same status again still saves and moves StatusUpdated forward, but it
            // does not clear statusSignaled or log.
            var signal = Metadata.Status != status;
            if (signal)
            {
                // Clearing the flag lets ReceiveJob or CheckMaintenance run their one-off step on
                // the first pass in the new status.
                statusSignaled = false;
                // Write out only status changes to console
                _logger.LogInformation($"Set status: {status}");
            }

            // Example: Ready to StartingJob and Creating to Ready push availability, while Create
            // to Creating does not; Reserved does not count as Ready here.
            bool updateAvailability = Metadata.Status != status && (Metadata.Status == WorkerStatus.Ready || status == WorkerStatus.Ready);

            // Entering Ready status - reset all job related parameters here as job request can arrive immediately to the console
            if (status == WorkerStatus.Ready)
            {
                // Clearing these before the save means a stale JobId or error never sits on a
                // worker that can be given a new job.
                Metadata.JobId = null;
                Metadata.JobName = null;
                Metadata.JobTimeout = 0;
                Metadata.LastError = null;
                Metadata.LastException = null;
            }

            // Set and save status
            Metadata.Status = status;
            // StatusUpdated is the starting point of the deadlines in EnsureJobStarted and
            // EnsureJobFinished, and it uses the same local clock.
            Metadata.StatusUpdated = DateTime.Now;
            SaveMetadata();

            // Update availability for service clients
            if (updateAvailability)
            {
                await cloud.AppHost.UpdateCloudAvailability(cloud.Configuration.BuildCloudId, cloud.GetAvailableWorkers(), cloud.GetBusyWorkers());
            }
        }

        /// <summary>
        /// Records the message and, when given, the exception text in the metadata; SetStatus then
        /// saves them together with the Maintenance status. Passing a null exception leaves any
        /// earlier LastException in place.
        /// </summary>
        private async Task EnableMaintenance(string message, Exception ex)
        {
            this.LogInfo("Entering Maintenance mode.");
            this.LogError(message);

            this.Metadata.LastError = message;
            if (ex != null)
            {
                LogError(ex.ToString());
                this.Metadata.LastException = ex.ToString();
            }

            await this.SetStatus(WorkerStatus.Maintenance);
        }

        /// <summary>
        /// The first pass after entering Maintenance stamps the start time; every pass sleeps 10
        /// seconds. Example: a backoff of 600 seconds gives about 60 passes before the worker moves
        /// to Recreate.
        /// </summary>
        private async Task CheckMaintenance()
        {
            // Send worker availability message once
            if (!statusSignaled)
            {
                LogInfo("Maintenance");
                maintenanceStarted = DateTime.UtcNow;
                statusSignaled = true;
            }

            // The delay takes the worker token, so Delete ends a Maintenance stay at once through
            // the loop's cancellation branch.
            await Task.Delay(TimeSpan.FromSeconds(10), _cancellationToken);

            // Terminate worker after specified timeout
            if (DateTime.UtcNow >= maintenanceStarted.AddSeconds(AppSettings.MaintenanceBackoffTimeout))
            {
                await SetStatus(WorkerStatus.Recreate);
            }
        }

        /// <summary>
        /// Opens the Hyper-V counters for this VM and samples network and disk rates once a second
        /// into the shared metadata, keeping totals, maxima and running averages and saving after
        /// each sample. It notifies AppHost once when a traffic or disk quota is passed. Any
        /// failure ends sampling for this job, is recorded in the metadata, and the counters are
        /// always disposed.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private async Task PollPerformanceCounters(CancellationToken cancellationToken)
        {
            LogInfo("Start polling performance counters");

            PerformanceCounter nicBytesSentCounter = null;
            PerformanceCounter nicBytesReceivedCounter = null;
            PerformanceCounter diskReadBytesSecCounter = null;
            PerformanceCounter diskReadIopsCounter = null;
            PerformanceCounter diskWriteBytesSecCounter = null;
            PerformanceCounter diskWriteIopsCounter = null;
            List<PerformanceCounter> cpuGuestRunTimeCounters = null;
            PerformanceCounter memoryGuestVisiblePhysicalCounter = null;
            PerformanceCounter memoryCurrentPressureCounter = null;

            try
            {
                // Find NIC instance by VM name in network interface title
                var nicCategoryName = "Hyper-V Virtual Network Adapter";
                // Single throws when the category is missing, which ends sampling through the
                // catch below; the NIC instance is the first one whose name starts with the worker
                // name.
                var nicInstanceName = PerformanceCounterCategory.GetCategories()
                    .Single(category => category.CategoryName == nicCategoryName)
                    .GetInstanceNames()
                    .FirstOrDefault(i => i.StartsWith(this._workerName));

                nicBytesSentCounter = new PerformanceCounter(nicCategoryName, "Bytes sent/sec", nicInstanceName);
                nicBytesReceivedCounter = new PerformanceCounter(nicCategoryName, "Bytes received/sec", nicInstanceName);

                // Find disk instance by VM name in virtual disc title
                var vhdxPath = Path.Combine(this.Configuration.WorkerDirectory, this._workerName + ".vhdx");
                // Disk counter instances are named after the VHDX path with backslashes replaced
                // by dashes; example: "D:\VMs\w1.vhdx" becomes "D:-VMs-w1.vhdx".
                var diskInstanceName = vhdxPath.Replace('\\', '-');

                diskReadBytesSecCounter = new PerformanceCounter("Hyper-V Virtual Storage Device", "Read Bytes/sec", diskInstanceName);
                diskReadIopsCounter = new PerformanceCounter("Hyper-V Virtual Storage Device", "Read Operations/sec", diskInstanceName);
                diskWriteBytesSecCounter = new PerformanceCounter("Hyper-V Virtual Storage Device", "Write Bytes/sec", diskInstanceName);
                diskWriteIopsCounter = new PerformanceCounter("Hyper-V Virtual Storage Device", "Write Operations/sec", diskInstanceName);

                // Find all CPU instances by VM name 
                var cpuCategoryName = "Hyper-V Hypervisor Virtual Processor";
                cpuGuestRunTimeCounters = PerformanceCounterCategory.GetCategories()
                    .Single(category => category.CategoryName == cpuCategoryName)
                    .GetInstanceNames()
                    .Where(i => i.StartsWith(this._workerName))
                    .Select(name => new PerformanceCounter(cpuCategoryName, "% Guest Run Time", name))
                    .ToList();

                var memoryCategory = "Hyper-V Dynamic Memory VM";
                memoryGuestVisiblePhysicalCounter = new PerformanceCounter(memoryCategory, "Guest Visible Physical Memory", this._workerName);
                memoryCurrentPressureCounter = new PerformanceCounter(memoryCategory, "Current Pressure", this._workerName);

                bool quotaExceededLandedexNotified = false;
                // Stops once EnsureJobFinished cancels the poller's own token; the check happens
                // once per round.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // The count is read from the metadata, so the running averages carry on from
                    // the saved number of samples.
                    int sampleCounter = Metadata.SampleCounter;

                    // Network IO

                    // Sent
                    int nicBytesSent = Convert.ToInt32(nicBytesSentCounter.NextValue());
                    int nicBytesReceived = Convert.ToInt32(nicBytesReceivedCounter.NextValue());

                    // Update values
                    Metadata.NetworkReceivedBytesTotal += nicBytesReceived;

                    if (nicBytesReceived > Metadata.NetworkReceivedBytesSecMax)
                    {
                        Metadata.NetworkReceivedBytesSecMax = nicBytesReceived;
                    }

                    // Running mean: with an average of 100 after one sample and a new reading of
                    // 300, the average becomes 100 + (300 - 100) / 2 = 200.
                    Metadata.NetworkReceivedBytesSecAvg += (nicBytesReceived - Metadata.NetworkReceivedBytesSecAvg) / (sampleCounter + 1);


                    // Bytes Sent

                    Metadata.NetworkSentBytesTotal += nicBytesSent;

                    if (nicBytesSent > Metadata.NetworkSentBytesSecMax)
                    {
                        Metadata.NetworkSentBytesSecMax = nicBytesSent;
                    }

                    Metadata.NetworkSentBytesSecAvg += (nicBytesSent - Metadata.NetworkSentBytesSecAvg) / (sampleCounter + 1);

                    // Disc IO

                    long diskBytesTotal = new FileInfo(vhdxPath).Length;

                    int diskReadBytesSec = Convert.ToInt32(diskReadBytesSecCounter.NextValue());
                    int diskReadIops = Convert.ToInt32(diskReadIopsCounter.NextValue());
                    int diskWriteBytesSec = Convert.ToInt32(diskWriteBytesSecCounter.NextValue());
                    int diskWriteIops = Convert.ToInt32(diskWriteIopsCounter.NextValue());

                    // Update values

                    Metadata.DiskSizeBytesTotal = diskBytesTotal;
                    Metadata.DiskReadBytesTotal += diskReadBytesSec;

                    if (diskReadBytesSec > Metadata.DiskReadBytesSecMax)
                    {
                        Metadata.DiskReadBytesSecMax = diskReadBytesSec;
                    }

                    Metadata.DiskReadBytesSecAvg += (diskReadBytesSec - Metadata.DiskReadBytesSecAvg) / (sampleCounter + 1);

                    if (diskReadIops > Metadata.DiskReadIopsMax)
                    {
                        Metadata.DiskReadIopsMax = diskReadIops;
                    }

                    Metadata.DiskReadIopsAvg += (diskReadIops - Metadata.DiskReadIopsAvg) / (sampleCounter + 1);


                    // Writes
                    Metadata.DiskWriteBytesTotal += diskWriteBytesSec;

                    if (diskWriteBytesSec > Metadata.DiskWriteBytesSecMax)
                    {
                        Metadata.DiskWriteBytesSecMax = diskWriteBytesSec;
                    }

                    Metadata.DiskWriteBytesSecAvg += (diskWriteBytesSec - Metadata.DiskWriteBytesSecAvg) / (sampleCounter + 1);

                    if (diskWriteIops > Metadata.DiskWriteIopsMax)
                    {
                        Metadata.DiskWriteIopsMax = diskWriteIops;
                    }

                    Metadata.DiskWriteIopsAvg += (diskWriteIops - Metadata.DiskWriteIopsAvg) / (sampleCounter + 1);

                    // A quota of 0 means no limit; otherwise megabytes are converted to bytes in
                    // long arithmetic, for example 500 MB becomes 524,288,000 bytes.
                    bool quotaLimitExceeded = Metadata.MaxIncomingTrafficQuotaMb > 0 && Metadata.NetworkReceivedBytesTotal > Metadata.MaxIncomingTrafficQuotaMb * 1024L * 1024L
                        || Metadata.MaxOutgoingTrafficQuotaMb > 0 && Metadata.NetworkSentBytesTotal > Metadata.MaxOutgoingTrafficQuotaMb * 1024L * 1024L
                        || Metadata.MaxDiskSizeQuotaMb > 0 && Metadata.DiskSizeBytesTotal > Metadata.MaxDiskSizeQuotaMb * 1024L * 1024L;
                    
                    // The local flag limits the notice to one per polling run, even though the
                    // quota stays exceeded.
                    if (quotaLimitExceeded && !quotaExceededLandedexNotified)
                    {
                        await cloud.AppHost.QuotasExceeded(Metadata.JobId, new HostAgentJobQuotas
                        {
                            IncomingTrafficBytes = Metadata.NetworkReceivedBytesTotal,
                            OutgoingTrafficBytes = Metadata.NetworkSentBytesTotal,
                            DiskSizeBytes = Metadata.DiskSizeBytesTotal
                        });

                        quotaExceededLandedexNotified = true;
                    }

                    // Poll each second
                    await Task.Delay(1000);

                    // Increment sample counter
                    Metadata.SampleCounter++;
                    // Each round is saved, so the counters survive in the row if the host agent
                    // stops during the job.
                    SaveMetadata();
                }
            }
            catch (Exception ex)
            {
                LogError("There was an error polling performance counters: {0}", ex.Message);

                // The error is recorded but not turned into Maintenance; the job wait in
                // EnsureJobFinished carries on without counters.
                Metadata.LastError = ex.Message;
                Metadata.LastException = ex.ToString();
                SaveMetadata();
            }
            finally
            {
                LogWarning("Disposing performance counters");

                nicBytesSentCounter?.Dispose();
                nicBytesReceivedCounter?.Dispose();
                diskReadBytesSecCounter?.Dispose();
                diskReadIopsCounter?.Dispose();
                diskWriteBytesSecCounter?.Dispose();
                diskWriteIopsCounter?.Dispose();
                if (cpuGuestRunTimeCounters != null)
                {
                    foreach (var counter in cpuGuestRunTimeCounters)
                    {
                        counter.Dispose();
                    }
                }

                memoryGuestVisiblePhysicalCounter?.Dispose();
                memoryCurrentPressureCounter?.Dispose();
            }
        }

        /// <summary>
        /// Copies the collected counters into the model and returns AppHost's task for this job;
        /// EnsureJobFinished awaits it outside any try, so a failure there sends the worker to
        /// Maintenance through RunAsync.
        /// </summary>
        private Task SendJobPerformanceCounters()
        {
            // Get values
            var updatedData = new BuildJobPerformanceCounterModel
            {
                NetworkSentBytesTotal = Metadata.NetworkSentBytesTotal,
                NetworkReceivedBytesTotal = Metadata.NetworkReceivedBytesTotal,
                NetworkSentBytesSecAvg = Metadata.NetworkSentBytesSecAvg,
                NetworkSentBytesSecMax = Metadata.NetworkSentBytesSecMax,
                NetworkReceivedBytesSecAvg = Metadata.NetworkReceivedBytesSecAvg,
                NetworkReceivedBytesSecMax = Metadata.NetworkReceivedBytesSecMax,
                DiskSizeBytesTotal = Metadata.DiskSizeBytesTotal,
                DiskReadBytesTotal = Metadata.DiskReadBytesTotal,
                DiskReadBytesSecMax = Metadata.DiskReadBytesSecMax,
                DiskReadBytesSecAvg = Metadata.DiskReadBytesSecAvg,
                DiskReadIopsMax = Metadata.DiskReadIopsMax,
                DiskReadIopsAvg = Metadata.DiskReadIopsAvg,
                DiskWriteBytesTotal = Metadata.DiskWriteBytesTotal,
                DiskWriteBytesSecMax = Metadata.DiskWriteBytesSecMax,
                DiskWriteBytesSecAvg = Metadata.DiskWriteBytesSecAvg,
                DiskWriteIopsMax = Metadata.DiskWriteIopsMax,
                DiskWriteIopsAvg = Metadata.DiskWriteIopsAvg,
                CpuGuestRuntimeAvg = Metadata.CpuGuestRunTimeAvg,
                MemoryGuestVisibleMbytesAvg = Metadata.MemoryGuestVisibleMbytesAvg,
                MemoryGuestVisibleMbytesMax = Metadata.MemoryGuestVisibleMbytesMax,
                MemoryPressureAvg = Metadata.MemoryPressureAvg,
                MemoryPressureMax = Metadata.MemoryPressureMax
            };

            // The counters are filed under the JobId stored in the metadata, which SetStatus
            // clears on entering Ready, so this must run before the worker returns to Ready.
            return cloud.AppHost.AddJobPerformanceCounters(Metadata.JobId, updatedData);
        }

        /// <summary>
        /// Does nothing when no row has been loaded. Each save uses a new context, and Update
        /// attaches the detached entity with every property marked modified, so the whole row is
        /// written.
        /// </summary>
        private void SaveMetadata()
        {
            lock (_metadataLock)
            {
                if (this._metadata != null)
                {
                    // Save updated metadata
                    using (var context = new HostAgentContext())
                    {
                        context.Update(this._metadata);
                        context.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Loads the row when none is cached, which covers a worker deleted before its loop ever
        /// ran, then removes it; a missing row is ignored.
        /// </summary>
        private void DeleteMetadata()
        {
            lock (_metadataLock)
            {
                using (var context = new HostAgentContext())
                {
                    if (_metadata == null)
                    {
                        _metadata = context.HypervWorkers.Find(_workerName);
                    }

                    if (_metadata != null)
                    {
                        context.Remove(_metadata);
                        context.SaveChanges();
                    }
                }
            }
        }

        #region Logging

        /// <summary>
        /// The worker name is inserted into the message text, and the rest stays a logging template
        /// whose numbered placeholders are filled from args.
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

        #endregion
    }
}
