using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Landedex.BuildAgent.Models
{
    /// <summary>
    /// One job as the server hands it to the agent (GetBuildWorkerJob), and the state the job's
    /// steps share. The repository is cloned from RepositoryUrl, with RepositoryUsername and
    /// RepositoryPassword for a private one.
    /// </summary>
    public class BuildContext
    {
        private readonly List<BuildArtifactModel> _artifacts = new List<BuildArtifactModel>();

        public string JobId { get; set; }
        public string JobName { get; set; }
        public string AccountName { get; set; }
        public int ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ProjectSlug { get; set; }
        public int BuildId { get; set; }
        public int BuildNumber { get; set; }
        public string BuildVersion { get; set; }

        public string PullRequestId { get; set; }
        public string PullRequestName { get; set; }
        public string PullRequestHeadCommitId { get; set; }
        public string PullRequestHeadRepository { get; set; }
        public string PullRequestHeadBranch { get; set; }

        public string RepositoryProvider { get; set; }
        public string RepositoryScm { get; set; }
        public string RepositoryName { get; set; }
        public string RepositoryUrl { get; set; }
        public string RepositoryUsername { get; set; }
        public string RepositoryPassword { get; set; }
        public string RepositoryBranch { get; set; }
        public string RepositoryTag { get; set; }
        public string RepositoryCommitId { get; set; }
        public string RepositoryCommitAuthorName { get; set; }
        public string RepositoryCommitAuthorEmail { get; set; }
        public string RepositoryCommitMessage { get; set; }
        public string RepositoryCommitMessageExtended { get; set; }
        public DateTimeOffset RepositoryCommitTimestamp { get; set; }
        public bool IsPrivateRepository { get; set; }

        public bool EnableDeploymentInPullRequests { get; set; }
        public bool SaveBuildCacheInPullRequests { get; set; }

        /// <summary>
        /// null (no cache), "Landedex", "Rackspace", "Google", "Azure" or "AmazonS3".
        /// </summary>
        public string BuildCacheType { get; set; }

        /// <summary>
        /// In megabytes.
        /// </summary>
        public long BuildCacheSize { get; set; }

        public string ArtifactStorageType { get; set; }

        public string NuGetAccountFeedId { get; set; }
        public string NuGetProjectFeedId { get; set; }

        public string LandedexUrl { get; set; }
        public string WorkerId { get; set; }

        public string BuildFolder { get; set; }
        public string CurrentDirectory { get; set; }
        public string Configuration { get; set; }
        public string Platform { get; set; }

        public IDictionary<string, string> EnvironmentVariables { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Variables set through the API while a script runs; they apply when it returns.
        /// </summary>
        public IDictionary<string, string> PendingEnvironmentVariables { get; set; } = new ConcurrentDictionary<string, string>();

        public JobConfiguration JobConfiguration { get; set; } = new JobConfiguration();

        public VsSolution VsSolution { get; set; }

        public IEnumerable<BuildArtifactModel> Artifacts
        {
            get { lock (_artifacts) return _artifacts.ToList(); }
        }

        /// <summary>
        /// An artifact is known by its file name; adding one again replaces it.
        /// </summary>
        public void AddOrUpdateArtifact(BuildArtifactModel artifact)
        {
            lock (_artifacts)
            {
                _artifacts.RemoveAll(a => string.Equals(a.FileName, artifact.FileName, StringComparison.OrdinalIgnoreCase));
                _artifacts.Add(artifact);
            }
        }
    }
}
