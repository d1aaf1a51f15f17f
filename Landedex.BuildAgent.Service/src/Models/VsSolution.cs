using System;
using System.Collections.Generic;
using Landedex.BuildAgent.Service;

namespace Landedex.BuildAgent.Models
{
    /// <summary>
    /// A Visual Studio solution, or a single project, as VsSolutionAnalyzer found it.
    /// </summary>
    public class VsSolution
    {
        public string MSBuildFile { get; set; }
        public string VisualStudioVersion { get; set; }
        public string DefaultConfiguration { get; set; }
        public string DefaultPlatform { get; set; }
        public IList<VsProject> Projects { get; set; } = new List<VsProject>();

        /// <summary>
        /// The project's configuration for the solution's default configuration and platform.
        /// </summary>
        public VsProjectConfiguration GetProjectConfiguration(VsProject project)
        {
            return VsSolutionAnalyzer.GetProjectConfiguration(this, project);
        }
    }

    public class VsProject
    {
        public string ProjectName { get; set; }
        public string Path { get; set; }
        public string OutputPath { get; set; }
        public VsProjectType ProjectType { get; set; }
        public Guid ProjectGuid { get; set; }
        public bool IsDotNetCsProj { get; set; }
        public bool DotnetNuGetPackage { get; set; }

        /// <summary>
        /// Keyed by the solution's "Configuration|Platform".
        /// </summary>
        public IDictionary<string, VsProjectConfiguration> Configurations { get; set; } = new Dictionary<string, VsProjectConfiguration>();
    }

    public class AzureCloudServiceProject : VsProject
    {
        public List<Guid> RoleProjectGuids { get; set; } = new List<Guid>();
    }

    public class WixProject : VsProject
    {
        public string OutputName { get; set; }
        public string OutputType { get; set; }
    }

    public class DotnetCoreTestProject : VsProject
    {
        public DotnetCoreTestRunner TestRunner { get; set; }
        public string TestLogger { get; set; }
    }

    public class VsProjectConfiguration
    {
        public bool IncludeInBuild { get; set; }
        public string Configuration { get; set; }
        public string Platform { get; set; }
    }

    /// <summary>
    /// Unknown is 0: a project the analyzer does not classify keeps it. Some kinds are read
    /// under a second name, which stands for the same value.
    /// </summary>
    public enum VsProjectType
    {
        Unknown = 0,
        WebSite,
        DatabaseProjectVdproj,
        WebApplication,
        AzureCloudService,
        WixProject,
        WebJobs,
        ExecutableApplication,
        WindowsApplication,
        ClassLibrary,
        Unsupported,
        DotNetNuGet,
        DotNetExeApplication,
        AspNetApplication,
        DotNetTest,
        CSharpProject,
        Csproj,
        DotNet5,
        DotnetCoreTest = DotNetTest,
        WebJobProject = WebJobs,
        VisualStudioDeploymentProject = DatabaseProjectVdproj,
        DotNetAspNetCoreProject = AspNetApplication,
        DotNetConsoleProject = DotNetExeApplication,
        DotNetCoreProject = DotNetNuGet
    }

    /// <summary>
    /// The test framework of a .NET test project. TestService reads the same values under the
    /// names of the runner it drives: MSTest and VSTest run through dotnet (TestCategory filter),
    /// NUnit collects by Category, xUnit takes no category filter.
    /// </summary>
    public enum DotnetCoreTestRunner
    {
        MSTest,
        XUnit,
        Nunit,
        VSTest,
        DotnetCore = MSTest,
        Xunit = XUnit,
        DotnetCollectCoverage = Nunit,
        Dotnet = VSTest
    }
}
