using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Deploy
{
    /// <summary>
    /// A deployment provider, resolved by its lower-case name from the job's "deploy" entries.
    /// </summary>
    public interface IDeploymentProvider
    {
        Task Deploy(IDeploymentConsole console, DeploymentContext context, Dictionary<string, string> settings, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Where a provider reports what it does: the job's console.
    /// </summary>
    public interface IDeploymentConsole
    {
        void Write(string value, ConsoleColor? color = null);

        void WriteLine(string value, ConsoleColor? color = null);
    }

    /// <summary>
    /// The build a provider deploys: its identity, variables and artifacts.
    /// </summary>
    public class DeploymentContext
    {
        public string AccountName { get; set; }
        public int ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ProjectSlug { get; set; }
        public int BuildId { get; set; }
        public int BuildNumber { get; set; }
        public string BuildVersion { get; set; }
        public string BuildJobId { get; set; }
        public string JobId { get; set; }
        public string RepositoryName { get; set; }
        public string RepositoryBranch { get; set; }
        public string RepositoryTag { get; set; }
        public string RepositoryCommitId { get; set; }
        public string RepositoryCommitAuthorName { get; set; }
        public string RepositoryCommitAuthorEmail { get; set; }
        public DateTimeOffset RepositoryCommitTimestamp { get; set; }
        public string RepositoryCommitMessage { get; set; }
        public string RepositoryCommitMessageExtended { get; set; }
        public IDictionary<string, string> EnvironmentVariables { get; } = new Dictionary<string, string>();
        public IList<DeployableArtifact> Artifacts { get; } = new List<DeployableArtifact>();
    }

    public class DeployableArtifact
    {
        public string FileName { get; set; }
        public string Name { get; set; }
        public ArtifactType Type { get; set; }
        public string LocalPath { get; set; }
        public long Size { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// The kinds of artifact. A cloud service package and its configuration are reported under
    /// either of two names, which stand for the same values.
    /// </summary>
    public enum ArtifactType
    {
        Auto,
        File,
        Zip,
        NuGetPackage,
        SsdtPackage,
        AzureCloudService,
        AzureCloudServiceConfig,
        WebDeployPackage,
        CloudServicePackage = AzureCloudService,
        CloudServiceConfiguration = AzureCloudServiceConfig
    }
}
