/*
 * Declares the agent's calls to the server over SignalR. Apart from ConnectAsync, every call takes
 * the job id first, and the controllers take that id from the build context. AddArtifact returns
 * the string ArtifactsController hands back as the upload URL, and StartEnvironmentDeployment
 * yields a bool. GetDownloadableArtifacts takes a lease length in minutes.
 * UpdateBuildDetailsRequest here is the Models type, which BuildController builds from its API
 * request.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;
using Landedex.RemoteConsole;

namespace Landedex.BuildAgent.Service
{
    public interface ISignalrClient
    {
        Task ConnectAsync();

        Task RunJob(string jobId);

        Task CompleteJob(string jobId, string status);

        Task CompleteJobWithSnapshot(string jobId, string status, string vmSnapshotName);

        Task ConsoleWrite(string jobId, JobWriteConsoleEventArgs args);

        Task UpdateBuildDetails(string jobId, UpdateBuildDetailsRequest request);

        Task<bool> StartEnvironmentDeployment(string jobId, string environmentName, DeploymentSettingsModel settings);

        Task AddMessage(string jobId, string message, string category, string details);

        Task AddCompilationMessage(string jobId, string message, string category, string details, string fileName, int? line, int? column, string projectName, string projectFileName);

        Task PushLogEventsBatch(string jobId, string[] serializedEvents);

        Task<string> AddArtifact(string jobId, string fileName, string name, string type, string storageType, long size);

        Task UpdateArtifact(string jobId, string fileName, long size);

        Task<IList<ArtifactModel>> GetDownloadableArtifacts(string jobId, int leaseMinutes);

        Task<IList<BuildCacheItem>> GetBuildCacheItems(string jobId);

        Task<string> GetBuildCacheItemUploadUrl(string jobId, BuildCacheItem buildCacheItem);
    }
}
