/*
 * Declares the agent's side of the hub link in two groups. The first is Task-returning calls the
 * agent makes to the server, some of which return data. The second is On methods, each registering
 * the callback for one kind of server message. The connection events and job assignment take async
 * Func handlers, while the other messages take plain Actions, so those handlers run synchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Landedex.Models;
using Landedex.RemoteConsole;

namespace Landedex.HostAgent.Services
{
    /// <summary>
    /// The host agent's connection to the server's host agent hub: calls to the server, and one
    /// handler for each message from it, set before Connect.
    /// </summary>
    public interface IHostAgentHubClient
    {
        Task Connect();

        Task Disconnect();

        Task AddJobPerformanceCounters(string jobId, BuildJobPerformanceCounterModel perfCounters);

        Task<string> GetJobStatus(string jobId);

        Task JobQuotasExceeded(string jobId, HostAgentJobQuotas quotas);

        /// <summary>
        /// A ping carries the availability of several clouds at once, whereas
        /// UpdateCloudAvailability sends a single cloud's.
        /// </summary>
        Task SendPing(string pingId, BuildCloudAvailability[] cloudsAvailability);

        /// <summary>
        /// The configurations returned are the model type that WorkerCloudBase.Start takes, and the
        /// cloud added, updated and deleted handlers receive the same type.
        /// </summary>
        Task<IList<BuildCloudConfigurationModel>> RegisterHostAgent();

        Task ReScheduleJob(string jobId);

        Task UpdateCloudAvailability(BuildCloudAvailability cloudAvailability);

        Task<BuildJobContextModel> GetBuildJobContext(string workerId);

        Task RunWorkerJob(string jobId);

        Task CompleteWorkerJob(string jobId, string status);

        Task<BuildStatusModel> GetBuildStatus(string jobId);

        Task WriteConsole(string workerId, JobWriteConsoleEventArgs args);

        void OnConnected(Func<Task> handler);

        void OnError(Func<Task> handler);

        void OnAssignJobToCloud(Func<int, HostAgentJobRequest, Task> handler);

        void OnDecommissionWorker(Action<string> handler);

        void OnDecommissionWorkerWithSnapshot(Action<string, string> handler);

        void OnDeleteSnapshot(Action<int, string> handler);

        void OnWorkerJobStarted(Action<string> handler);

        void OnCloudAdded(Action<BuildCloudConfigurationModel> handler);

        void OnCloudUpdated(Action<BuildCloudConfigurationModel> handler);

        void OnCloudDeleted(Action<BuildCloudConfigurationModel> handler);

        void OnPingHostAgentCallback(Action<string> handler);
    }
}
