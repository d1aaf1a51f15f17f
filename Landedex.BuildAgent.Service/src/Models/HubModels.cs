using System;
using System.Collections.Generic;
using Landedex.Deploy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Landedex.BuildAgent.Models
{
    /// <summary>
    /// An artifact of the build: the local file or folder (Path) and, once uploaded, its size and
    /// URL.
    /// </summary>
    public class BuildArtifactModel
    {
        public string Path { get; set; }
        public string FileName { get; set; }
        public string Name { get; set; }
        public ArtifactType Type { get; set; }
        public long Size { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// An artifact the server lists for download.
    /// </summary>
    public class ArtifactModel
    {
        public string FileName { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public long Size { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// Both the API's artifact push (Path, FileName, Name, Type) and the hub's (FileName, Name,
    /// Type, StorageType, Size).
    /// </summary>
    public class AddArtifactRequest
    {
        public string Path { get; set; }
        public string FileName { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string StorageType { get; set; }
        public long Size { get; set; }
    }

    public class UpdateArtifactRequest
    {
        public string FileName { get; set; }
        public long Size { get; set; }
    }

    /// <summary>
    /// One volume of a cached folder or file, stored by the server. PathHash is the volume's file
    /// name, which starts with the hash of the cached path.
    /// </summary>
    public class BuildCacheItem
    {
        public string JobNameHash { get; set; }
        public string PathHash { get; set; }
        public long Size { get; set; }
        public string Crc32 { get; set; }
        public string OriginalPath { get; set; }
        public bool IsDirectory { get; set; }
        public string Platform { get; set; }
        public string GetUrl { get; set; }
        public string DeleteUrl { get; set; }
    }

    /// <summary>
    /// One cache entry of the job's configuration, as the agent works it out.
    /// </summary>
    public class CacheEntry
    {
        public string ItemPath { get; set; }
        public string ItemPathHash { get; set; }
        public string ItemAbsolutePath { get; set; }
        public string DependenciesCrc32 { get; set; }
        public string[] Dependencies { get; set; }
    }

    /// <summary>
    /// An environment deployment's settings, passed on to the server as they came.
    /// </summary>
    public class DeploymentSettingsModel
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Settings { get; set; } = new Dictionary<string, JToken>();
    }

    public class UpdateBuildDetailsRequest
    {
        public string Version { get; set; }
        public string Message { get; set; }
        public string CommitId { get; set; }
        public DateTimeOffset? Committed { get; set; }
        public string CommitterName { get; set; }
        public string CommitterEmail { get; set; }
        public string CommitterUsername { get; set; }
        public string AuthorName { get; set; }
        public string AuthorEmail { get; set; }
        public string AuthorUsername { get; set; }
    }

    public class BuildJobMessageAddedEventArgs
    {
        public string JobId { get; set; }
        public JobMessageModel Message { get; set; }
    }

    public class JobMessageModel
    {
        public string Category { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public DateTime Created { get; set; }
    }

    public class BuildJobCompilationMessageAddedEventArgs
    {
        public string JobId { get; set; }
        public BuildJobCompilationMessageModel Message { get; set; }
    }

    public class BuildJobCompilationMessageModel
    {
        public string Category { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public string FileName { get; set; }
        public int? Line { get; set; }
        public int? Column { get; set; }
        public string ProjectName { get; set; }
        public string ProjectFileName { get; set; }
        public DateTime Created { get; set; }
    }

    /// <summary>
    /// One event of a PushLogEventsBatch: "testsAdded" or "testsUpdated" with its data.
    /// </summary>
    public class BuildJobLogEventModel
    {
        public string EventName { get; set; }
        public object EventData { get; set; }
    }

    public class AddBuildJobTestBatchRequest
    {
        public string JobId { get; set; }
        public List<BuildJobTestModel> Tests { get; set; }
    }

    public class UpdateBuildJobTestBatchRequest
    {
        public string JobId { get; set; }
        public List<BuildJobTestModel> Tests { get; set; }
    }

    public class BuildJobTestModel
    {
        public string Name { get; set; }
        public string Framework { get; set; }
        public string FileName { get; set; }
        public string Outcome { get; set; }
        public string StdOut { get; set; }
        public string StdErr { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorStackTrace { get; set; }
        /// <summary>
        /// In milliseconds.
        /// </summary>
        public long? Duration { get; set; }
        public DateTime Created { get; set; }
    }
}
