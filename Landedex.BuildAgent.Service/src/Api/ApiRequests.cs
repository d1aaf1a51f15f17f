using System;
using Landedex.BuildAgent.Models;

namespace Landedex.BuildAgent.Api
{
    /// <summary>
    /// A test result a script or test adapter reports (POST and PUT api/tests).
    /// </summary>
    public class AddTestRequest
    {
        public string TestName { get; set; }
        public string TestFramework { get; set; }
        public string FileName { get; set; }
        public string Outcome { get; set; }
        public long? DurationMilliseconds { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorStackTrace { get; set; }
        public string StdOut { get; set; }
        public string StdErr { get; set; }
    }

    public class UpdateTestRequest : AddTestRequest
    {
    }

    public class AddBuildMessageRequest
    {
        public string Message { get; set; }
        public string Category { get; set; }
        public string Details { get; set; }
    }

    public class AddBuildCompilationMessageRequest
    {
        public string Message { get; set; }
        public string Category { get; set; }
        public string Details { get; set; }
        public string FileName { get; set; }
        public int? Line { get; set; }
        public int? Column { get; set; }
        public string ProjectName { get; set; }
        public string ProjectFileName { get; set; }
    }

    public class SetBuildVariableRequest
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class StartEnvironmentDeploymentRequest
    {
        public string EnvironmentName { get; set; }
        public DeploymentSettingsModel DeploymentSettings { get; set; }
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

    public class AddArtifactResponse
    {
        public string UploadUrl { get; set; }
        public string StorageType { get; set; }
    }
}
