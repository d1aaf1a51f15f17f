/*
 * Runs one job's build phase. RunBuild loads the build context lazily and runs the before-build
 * scripts, then picks the build mode. In msbuild mode, BuildProjects finds the solution, stores it
 * on the shared context and builds it with one command. The packaging steps then run in a fixed
 * order: web applications, cloud services, NuGet packages, then .NET Core apps. Each step reads
 * Context.VsSolution, so BuildProjects must run first. Each step runs shell commands into fresh
 * random folders under the temp directory and registers its outputs as artifacts, and a BuildRun
 * flag in the build state keeps the sequence from running twice.
 */
namespace Landedex.BuildAgent.Service;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Landedex.BuildAgent.Models;
using Landedex.BuildAgent.Shells;
using Landedex.Deploy;
using Landedex.Utilities;

public class BuildService : IBuildService
{
    /// <summary>
    /// Defers GetBuildContext until Context is first read, so building the service does no work and
    /// every later read in this instance sees the same BuildContext object, including the
    /// VsSolution that BuildProjects stores on it.
    /// </summary>
    private readonly System.Lazy<BuildContext> _lazyBuildContext;

	/// <summary>
	/// Set once by the constructor: the shell runs BuildScript commands, the build state holds the
	/// BuildRun flag, and the artifact service receives every package registered below.
	/// </summary>
	private IBuildContextService _contextService;
    private IRemoteConsole _console;
	private IShellService _shell;
	private IBuildState _buildState;
    private IArtifactService _artifacts;

    private BuildContext Context => _lazyBuildContext.Value;

    public BuildService(IBuildContextService contextService, IRemoteConsole console, IShellService shell, IBuildState buildState, IArtifactService artifacts)
	{
		_contextService = contextService;
		_console = console;
		_shell = shell;
		_buildState = buildState;
        _artifacts = artifacts;

        // With the default thread-safe Lazy mode the factory runs at most once, and if
        // GetBuildContext throws, that exception is cached and rethrown on every later Context
        // access.
        _lazyBuildContext = new System.Lazy<BuildContext>(() => _contextService.GetBuildContext());
	}

	/// <summary>
	/// Phases run in order: before_build scripts, then either the msbuild pipeline or the
	/// build_script scripts, then after_build scripts. A mode value other than none, msbuild or
	/// script skips only the middle phase.
	/// </summary>
	public async System.Threading.Tasks.Task RunBuild()
	{
        System.Diagnostics.Trace.TraceInformation("Build started");

		// Mode none returns before any script runs, so neither before_build nor after_build
		// scripts run; the comparison is case-sensitive, so "None" does not match.
		if (Context.JobConfiguration.BuildMode == "none")
		{
			return;
		}

        await _shell.Run(Context.JobConfiguration.BeforeBuildScripts, "before_build", disableScriptEcho: true);

		// The flag is only tested for null, so any stored value, not just "true", stops the
		// MSBuild pipeline from running again on the same build state.
		if (Context.JobConfiguration.BuildMode == "msbuild" && _buildState.GetValue("BuildRun") == null)
		{
            _console.WriteLine("Running \"build\" phase", ConsoleColor.Gray);
            
            // Build with MSBuild projects
            await BuildProjects();
            
            // Publish ASP.NET applications
            await _shell.Run(Context.JobConfiguration.BeforePackageScripts, "before_package", disableScriptEcho: true);
			// before_package scripts run after the solution build and before the first packaging
			// step.
			await PublishWebApplications();

            // Publish Azure Cloud Services
            await PublishAzureCloudServices();

            // Publish NuGet packages
            await PublishNuGetPackages();

            // Publish ASP.NET Core and .NET Core console apps
            await PublishAspNetCoreConsoleApps();

            // Set only after every packaging step has finished; if one of them throws, the flag
            // stays unset and a later RunBuild on the same state reruns the whole pipeline.
            _buildState.SetValue("BuildRun", "true");
		}
		else if (Context.JobConfiguration.BuildMode == "script")
		{
			// Script mode runs only the configured build scripts; BuildProjects and the packaging
			// steps are not called.
			await _shell.Run(Context.JobConfiguration.BuildScripts, "build_script");
		}

		// Runs in every mode except none, including when the BuildRun flag skipped the msbuild
		// pipeline.
		await _shell.Run(Context.JobConfiguration.AfterBuildScripts, "after_build", disableScriptEcho: true);
	}

	/// <summary>
	/// Builds the whole solution in one shell call. Web application projects that qualify are not
	/// built on their own here. Instead each gets a publish profile, and the DeployOnBuild switches
	/// are added to the solution command so they are packaged during that single build. This method
	/// also sets Context.VsSolution, which every later packaging step reads.
	/// </summary>
	public async System.Threading.Tasks.Task BuildProjects()
	{
        System.Diagnostics.Trace.TraceInformation("Build started");

        var scripts = new System.Collections.Generic.List<BuildScript>();

        // Discover MSBuild project or solution file
		var projectName = Context.JobConfiguration.MSBuildProjectFileName ?? "";
        // A missing name becomes an empty string and is passed to DiscoverProjects as is;
        // environment variables are substituted only in a configured name.
        if (projectName != string.Empty)
        {
            projectName = projectName.SubstituteEnvironmentVariables(Context.EnvironmentVariables);
        }
		// Stored on the shared context so the later packaging steps reuse the same project list
		// and configuration mapping.
		Context.VsSolution = VsSolutionAnalyzer.DiscoverProjects(Context.BuildFolder, projectName);
        var projectFileName = Context.VsSolution.MSBuildFile;

        // Apply global configuration and platform
        if (Context.Configuration != null)
        {
            // The global configuration and platform replace the solution defaults before any
            // command is built or any project configuration is looked up.
            Context.VsSolution.DefaultConfiguration = Context.Configuration;
        }
        if (Context.Platform != null)
        {
            Context.VsSolution.DefaultPlatform = Context.Platform;
        }

        // Built here, before the packaging checks, because the web application branch below
        // appends publish switches to this same builder.
        var msBuildCommand = GetMsBuildCommand(Context.VsSolution.VisualStudioVersion, projectFileName);
        // The solution is built in the global configuration and platform, which the packaging
        // steps look up.
        if (Context.Configuration != null)
        {
            msBuildCommand.AppendFormat(@" /p:Configuration=""{0}""", Context.Configuration);
        }
        if (Context.Platform != null)
        {
            msBuildCommand.AppendFormat(@" /p:Platform=""{0}""", Context.Platform);
        }

        // Check if azure cloud service project exist
        var isCloudSrvProjectSolution = Context.VsSolution.Projects.Any(p => p.ProjectType == VsProjectType.AzureCloudService) &&
                                        Context.JobConfiguration.PackageAzureCloudServiceProjects;

        // Check if web job projects exist
        var isWebApplicationSolution = Context.VsSolution.Projects.Any(p => p.ProjectType == VsProjectType.WebJobProject) &&
                                       _contextService.GetEnvironmentVariable("LANDEDEX_WAP_WEBJOBS_PACKAGING_AS_SOLUTION") == null;

        // Check if there are deployment projects, which cannot be built with MSBuild
        var suppressWarnings = _contextService.GetTweakEnvironmentVariable("LANDEDEX_SUPRESS_VDPROJ_MESSAGE", "false")
            .Equals("true", StringComparison.OrdinalIgnoreCase);
        // Deployment projects only produce a yellow warning and never stop the build; the warning
        // is skipped when the tweak variable equals "true" in any letter case.
        if (!suppressWarnings)
        {
            // One project gets singular wording; several are listed by file name, joined with
            // commas.
            var unsupportedProjects = Context.VsSolution.Projects.Where(p => p.ProjectType == VsProjectType.VisualStudioDeploymentProject);
            if (unsupportedProjects != null && unsupportedProjects.Count() > 0)
            {
                if (unsupportedProjects.Count() == 1)
                {
                    this._console.WriteLine($"{Path.GetFileName(unsupportedProjects.FirstOrDefault().Path)} is not a valid MSBuild project. You probably have to create custom script based on 'devenv.com' to build it.",
                        ConsoleColor.Yellow);
                }
                else
                {
                    this._console.WriteLine($"{string.Join(", ", unsupportedProjects.Select(p => Path.GetFileName(p.Path)))} are not a valid MSBuild projects. You probably have to create custom script based on 'devenv.com' to build them.",
                        ConsoleColor.Yellow);
                }
            }
        }

        // Web packaging has two routes that exclude each other. This one, inside the solution
        // build, is used only when neither flag above is set. Otherwise PublishWebApplications
        // packages each project after the build. Example: a solution with a cloud service, and
        // cloud service packaging on, sets the first flag, so nothing is queued here.
        if (Context.JobConfiguration.PackageWebApplicationProjects || Context.JobConfiguration.PackageWebApplicationProjectsXCopy)
        {
            if (!isCloudSrvProjectSolution && !isWebApplicationSolution)
            {
                var anyWap = false;

                // For each web application a profile is written and an artifact registered, but
                // runMsBuild: false keeps per-project commands out of scripts because the solution
                // build publishes them.
                foreach (var project in Context.VsSolution.Projects.Where(p => p.ProjectType == VsProjectType.WebApplication))
                {
                    // A null configuration counts as included: projectConfig?.IncludeInBuild is
                    // then null, and null == false is false, so only an explicit false skips the
                    // project.
                    var projectConfig = Context.VsSolution.GetProjectConfiguration(project);

                    // Project should be built
                    if (projectConfig?.IncludeInBuild == false)
                    {
                        continue;
                    }

                    // Web application is packaged with cloud service project anyway, so we skip it here
                    var cloudServiceProjects = Context.VsSolution.Projects.Where(p => p.ProjectType == VsProjectType.AzureCloudService);
                    // Role projects of any cloud service in the solution are excluded by GUID,
                    // whether or not cloud service packaging is on.
                    if (cloudServiceProjects.SelectMany(p => ((AzureCloudServiceProject)p).RoleProjectGuids).Contains(project.ProjectGuid))
                    {
                        continue;
                    }

                    // WebDeploy packaging wins when both settings are on; XCopy is used only when
                    // WebDeploy packaging is off.
                    if (Context.JobConfiguration.PackageWebApplicationProjects)
                    {
                        anyWap = true;
                        PublishWebApplicationWebDeploy(scripts, Context.VsSolution.VisualStudioVersion, project, projectConfig, runMsBuild: false);
                    }
                    else if (Context.JobConfiguration.PackageWebApplicationProjectsXCopy)
                    {
                        anyWap = true;
                        PublishWebApplicationXCopy(scripts, Context.VsSolution.VisualStudioVersion, project, projectConfig, runMsBuild: false);
                    }
                }

                // The switches are appended once for the whole solution, and only if at least one
                // profile was written; PublishProfile selects the profile file of that name that
                // AddPubXml placed in each web project.
                if (anyWap)
                {
                    msBuildCommand.Append(" /p:DeployOnBuild=True /p:PublishProfile=landedex");
                }
            }
        }

        // Off Windows the command is rebuilt from scratch with dotnet build for the same solution
        // file; nothing appended to the MSBuild builder carries over.
        if (!RuntimeInfo.IsWindows)
        {
            msBuildCommand = this.GetDotNetBuildCommand(Context.VsSolution.VisualStudioVersion, projectFileName);
        }

        // The web helpers were called with runMsBuild false and added nothing to scripts, so this
        // solution command is its only entry.
        scripts.Add(new BuildScript { Script = msBuildCommand.ToString() });

        await _shell.Run(scripts);
    }

    /// <summary>
    /// Per-project web packaging, used when the solution build could not do it because a packaged
    /// cloud service or web job projects are present. Each qualifying project gets its own profile
    /// and MSBuild command, and all commands run in one shell call at the end.
    /// </summary>
    public async System.Threading.Tasks.Task PublishWebApplications()
    {
        var scripts = new System.Collections.Generic.List<BuildScript>();

        // Computed with the same expressions as in BuildProjects. The two must stay identical, or
        // a web project could be packaged twice or not at all.
        var isCloudSrvProjectSolution = Context.VsSolution.Projects.Any(p => p.ProjectType == VsProjectType.AzureCloudService) &&
                                        Context.JobConfiguration.PackageAzureCloudServiceProjects;
        var isWebApplicationSolution = Context.VsSolution.Projects.Any(p => p.ProjectType == VsProjectType.WebJobProject) &&
                                       _contextService.GetEnvironmentVariable("LANDEDEX_WAP_WEBJOBS_PACKAGING_AS_SOLUTION") == null;

        foreach (var project in Context.VsSolution.Projects)
        {
            // Check if project should be built
            var projectConfig = Context.VsSolution.GetProjectConfiguration(project);
            if (projectConfig?.IncludeInBuild == false)
            {
                continue;
            }

            // Web application is packed with cloud service project anyway, so we skip it here
            var cloudServiceProjects = Context.VsSolution.Projects.Where(p => p.ProjectType == VsProjectType.AzureCloudService);
            if (cloudServiceProjects.SelectMany(p => ((AzureCloudServiceProject)p).RoleProjectGuids).Contains(project.ProjectGuid))
            {
                continue;
            }

            // Same precedence as in BuildProjects. When neither flag is set nothing is queued,
            // because the solution build already packaged the project.
            if (project.ProjectType == VsProjectType.WebApplication &&
                Context.JobConfiguration.PackageWebApplicationProjects &&
                (isCloudSrvProjectSolution || isWebApplicationSolution))
            {
                PublishWebApplicationWebDeploy(scripts, Context.VsSolution.VisualStudioVersion, project, projectConfig);
            }
            else if (project.ProjectType == VsProjectType.WebApplication &&
                Context.JobConfiguration.PackageWebApplicationProjectsXCopy &&
                (isCloudSrvProjectSolution || isWebApplicationSolution))
            {
                PublishWebApplicationXCopy(scripts, Context.VsSolution.VisualStudioVersion, project, projectConfig);
            }
        }

        await _shell.Run(scripts);
    }

    /// <summary>
    /// Writes a Package-method publish profile pointing at a zip in a random temp folder, and can
    /// queue a per-project MSBuild publish. The zip is registered as a WebDeploy artifact right
    /// away, although it is only produced when the queued command or the solution build runs later.
    /// </summary>
    private void PublishWebApplicationWebDeploy(System.Collections.Generic.IList<BuildScript> scripts, string? visualStudioVersion, VsProject project, VsProjectConfiguration? projectConfig, bool runMsBuild = true)
    {
        // Generate package file name
        var packageFileName = $"{project.ProjectName}.zip";
        // Example: project Web gives <temp>/<10 random characters>/Web.zip; the random folder is
        // not created here.
        var packagePath = Path.Combine(Path.GetTempPath(), StringExtensions.GenerateRandomString(10), packageFileName);

        // ACLs are included unless the tweak variable equals "true" ignoring case; the negated
        // bool goes into the XML as True or False.
        var skipAcls = _contextService.GetTweakEnvironmentVariable("LANDEDEX_WAP_SKIP_ACLS", "false").Equals("true", StringComparison.OrdinalIgnoreCase);

        // Set package file name as pubxml package
        AddPubXml(project.Path!, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<Project ToolsVersion=""4.0"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <PropertyGroup>
    <WebPublishMethod>Package</WebPublishMethod>
    <SiteUrlToLaunchAfterPublish />
    <ExcludeApp_Data>False</ExcludeApp_Data>
    <PackageFileName>{packagePath}</PackageFileName>
    <IncludeSetACLProviderOnDestination>{!skipAcls}</IncludeSetACLProviderOnDestination>
    <PackageAsSingleFile>True</PackageAsSingleFile>
  </PropertyGroup>
</Project>");

        // BuildProjects passes false here because its solution command already carries
        // DeployOnBuild.
        if (runMsBuild)
        {
            // Run MSBuild with DeployOnBuild parameter
            var command = GetMsBuildCommand(visualStudioVersion, project.Path, projectConfig);
            // Configuration and platform come from the project's own configuration entry, added by
            // GetMsBuildCommand.
            command.Append(" /p:DeployOnBuild=True /p:PublishProfile=landedex");
            scripts.Add(new BuildScript { Script = command.ToString() });
        }

        // Add artifact
        _artifacts.AddArtifact( new BuildArtifactModel
        {
            Path = packagePath,
            FileName = Path.GetFileName(packagePath),
            Name = _contextService.GetTweakEnvironmentVariable("LANDEDEX_WAP_ARTIFACT_NAME", project.ProjectName),
            Type = ArtifactType.WebDeployPackage
        });
    }

    /// <summary>
    /// Same flow as the WebDeploy variant but with a FileSystem profile. The build copies the site
    /// into a random temp folder, which is registered as an artifact with a .zip file name and no
    /// explicit artifact type.
    /// </summary>
    private void PublishWebApplicationXCopy(System.Collections.Generic.IList<BuildScript> scripts, string? visualStudioVersion, VsProject project, VsProjectConfiguration? projectConfig, bool runMsBuild = true)
    {
        // Generate output folder
        var outputFolder = Path.Combine(Path.GetTempPath(), StringExtensions.GenerateRandomString(10), project.ProjectName);

        // Set output folder name in pubxml file
        AddPubXml(project.Path!, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<Project ToolsVersion=""4.0"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <PropertyGroup>
    <WebPublishMethod>FileSystem</WebPublishMethod>
    <SiteUrlToLaunchAfterPublish />
    <ExcludeApp_Data>False</ExcludeApp_Data>
    <publishUrl>{outputFolder}</publishUrl>
    <DeleteExistingFiles>True</DeleteExistingFiles>
  </PropertyGroup>
</Project>");

        if (runMsBuild)
        {
            // Run MSBuild with DeployOnBuild parameter
            var command = GetMsBuildCommand(visualStudioVersion, project.Path, projectConfig);
            command.Append(" /p:DeployOnBuild=True /p:PublishProfile=landedex");
            scripts.Add(new BuildScript { Script = command.ToString() });
        }

        // Add artifact
        _artifacts.AddArtifact(new BuildArtifactModel
        {
            Path = outputFolder,
            FileName = project.ProjectName + ".zip",
            Name = _contextService.GetTweakEnvironmentVariable("LANDEDEX_WAP_ARTIFACT_NAME", project.ProjectName)
        });
    }

    /// <summary>
    /// Writes the profile under My Project/PublishProfiles for VB projects and
    /// Properties/PublishProfiles for others. Example: src/Web/Web.vbproj gives src/Web/My
    /// Project/PublishProfiles. Each call overwrites the file of the same name.
    /// </summary>
    private void AddPubXml(string projectPath, string pubXml)
    {
        // Case-insensitive, so .VBPROJ also selects the VB folder.
        var vbProject = ".vbproj".Equals(Path.GetExtension(projectPath), StringComparison.OrdinalIgnoreCase);
        var projectDirPath = Path.GetDirectoryName(projectPath);
        var publishPath = Path.Combine(projectDirPath, vbProject ? $@"My Project{Path.DirectorySeparatorChar}PublishProfiles" : $@"Properties{Path.DirectorySeparatorChar}PublishProfiles");

        if (!Directory.Exists(publishPath))
        {
            Directory.CreateDirectory(publishPath);
        }

        File.WriteAllText(Path.Combine(publishPath, "landedex.pubxml"), pubXml);
    }

    /// <summary>
    /// Each packaged cloud service project runs its own MSBuild Publish target into a random temp
    /// folder. Its outputs are collected as soon as that command finishes, so projects are handled
    /// one at a time rather than batched like web packaging.
    /// </summary>
    public async System.Threading.Tasks.Task PublishAzureCloudServices()
	{
		foreach (var project in Context.VsSolution.Projects)
		{
			// Check if project should be built
			var projectConfig = Context.VsSolution.GetProjectConfiguration(project);
			if (projectConfig?.IncludeInBuild == false)
			{
				continue;
			}

			// Role projects are packaged with their cloud service project
			var cloudServiceProjects = Context.VsSolution.Projects.Where(p => p.ProjectType == VsProjectType.AzureCloudService);
			if (cloudServiceProjects.SelectMany(p => ((AzureCloudServiceProject)p).RoleProjectGuids).Contains(project.ProjectGuid))
			{
				continue;
			}

			// Only cloud service projects, and only when their packaging is on, get past this
			// check; the include-in-build and role filters above apply first.
			if (project.ProjectType != VsProjectType.AzureCloudService || !Context.JobConfiguration.PackageAzureCloudServiceProjects)
			{
				continue;
			}

			var command = GetMsBuildCommand(Context.VsSolution.VisualStudioVersion, project.Path, projectConfig);
			command.Append(" /t:Publish");

			// The same folder is handed to CollectAzureCloudServiceArtifacts, which reads the
			// package and configuration from it.
			var publishDir = Path.Combine(Path.GetTempPath(), StringExtensions.GenerateRandomString(10));
			command.AppendFormat(@" /p:PublishDir={0}\", publishDir);

			await _shell.Run(new BuildScript { Script = command.ToString() });

            CollectAzureCloudServiceArtifacts(publishDir, project.ProjectName, project.Path);
		}
	}

    /// <summary>
    /// Registers the first .cspkg in the publish folder and renames the first .cscfg there to share
    /// the package's base name. It also registers every ServiceConfiguration.&lt;env&gt;.cscfg from
    /// the project folder under a name derived from the package.
    /// </summary>
    private void CollectAzureCloudServiceArtifacts(string publishDir, string projectName, string projectPath)
    {
        // Collect cspkg package
        var cspkg = Directory.GetFiles(publishDir, "*.cspkg").FirstOrDefault();
        // Without a package nothing is registered, the configuration files included, because their
        // artifact names come from the package name.
        if (cspkg == null)
        {
            return;
        }

        // Cloud service package related to project
        var cloudServicePackage = new BuildArtifactModel
        {
            Type = ArtifactType.CloudServicePackage,
            Path = cspkg,
            FileName = Path.GetFileName(cspkg),
            Name = projectName,
        };
        _artifacts.AddArtifact(cloudServicePackage);

        // Main service configuration as cloud service mandatory package
        var cscfg = Directory.GetFiles(publishDir, "*.cscfg").FirstOrDefault();
        if (cscfg != null)
        {
            // Example: package MyService.cspkg makes the main configuration MyService.cscfg in the
            // same publish folder.
            var cscfgTargetPath = Path.Combine(publishDir, Path.GetFileNameWithoutExtension(cspkg)) + ".cscfg";
            File.Move(cscfg, cscfgTargetPath);

            var cloudServiceConfiguration = new BuildArtifactModel
            {
                Type = ArtifactType.CloudServiceConfiguration,
                Path = cscfgTargetPath,
                FileName = Path.GetFileName(cscfgTargetPath),
                Name = projectName,
            };
            _artifacts.AddArtifact(cloudServiceConfiguration);
        }

        // Configuration for different environments
        var envConfigs = Directory.GetFiles(Path.GetDirectoryName(projectPath), "*.cscfg");
        // Environment configurations are read from the project folder, not the publish output, and
        // stay where they are; only the artifact file name is changed.
        foreach (var file in envConfigs)
        {
            // Example: ServiceConfiguration.Cloud.cscfg with package MyService.cspkg gives env
            // Cloud and file name MyService.Cloud.cscfg. The greedy group turns
            // ServiceConfiguration.Local.Test.cscfg into Local.Test, while a plain
            // ServiceConfiguration.cscfg does not match and is skipped.
            var match = Regex.Match(Path.GetFileName(file), @"ServiceConfiguration\.(?<name>.+)\.cscfg");
            if (!match.Success)
            {
                continue;
            }

            var serviceEnv = match.Groups["name"].Value;

            var artifact = new BuildArtifactModel
            {
                Type = ArtifactType.CloudServiceConfiguration,
                Path = file,
                FileName = $"{Path.GetFileNameWithoutExtension(cspkg)}.{serviceEnv}.cscfg",
                Name = projectName,
            };
            _artifacts.AddArtifact(artifact);
        }
    }

    /// <summary>
    /// Packs each included project. Other project types use nuget pack when a nuspec sits beside
    /// them, and .NET Core projects use dotnet pack. CSharpProject and Csproj types, and other
    /// projects without a path, fall through both branches and are not packed.
    /// </summary>
    public async System.Threading.Tasks.Task PublishNuGetPackages()
    {
        if (!Context.JobConfiguration.PackageNuGetProjects)
        {
            return;
        }

        bool includeReferencedProjectsWarningDone = false;

        foreach (var project in Context.VsSolution.Projects)
        {
            var projectConfig = Context.VsSolution.GetProjectConfiguration(project);

            // Check if project should be built
            if (projectConfig?.IncludeInBuild == false)
            {
                continue;
            }

            if (project.ProjectType != VsProjectType.CSharpProject &&
                project.ProjectType != VsProjectType.Csproj &&
                project.Path != null &&
                project.ProjectType != VsProjectType.DotNetCoreProject)
            {
                // Example: lib/Foo.vbproj is packed only if lib/Foo.nuspec exists; the nuspec must
                // share the project's folder and base name.
                if (Directory.GetFiles(Path.GetDirectoryName(project.Path), Path.GetFileNameWithoutExtension(project.Path) + ".nuspec").Any())
                {
                    await this.PublishNuGetPackage(project, projectConfig);
                }
            }
            else if (project.ProjectType == VsProjectType.DotNetCoreProject)
            {
                // The warning that referenced projects are ignored is printed at most once per
                // call, at the first .NET Core project while that setting is on.
                if (!includeReferencedProjectsWarningDone && Context.JobConfiguration.IncludeNuGetReferences)
                {
                    this._console.WriteLine("Currently, 'dotnet pack' command does not have an option to include referenced projects.\nSeparate packages per project and P2P references are recommended. More info: https://github.com/dotnet/cli/issues/3959\nTherefore 'Include referenced projects' setting is ignored for .NET Core or .NET Standard projects.",
                        ConsoleColor.Yellow);
                    includeReferencedProjectsWarningDone = true;
                }
                await this.PublishNuGetPackage(project, projectConfig, dotnet: true);
            }
        }
    }

    /// <summary>
    /// Builds one pack command from format pieces chosen by tool. Example: dotnet with Release and
    /// symbols on gives dotnet pack "&lt;path&gt;" --configuration Release --include-symbols
    /// --output "&lt;dir&gt;" --no-build.
    /// </summary>
    private async System.Threading.Tasks.Task PublishNuGetPackage(VsProject project, VsProjectConfiguration? projectConfig, bool dotnet = false)
    {
        var packCommand = dotnet ? "dotnet pack \"{0}\"" : "nuget pack \"{0}\"";
        // The dotnet format has no {1}, so the platform is dropped; nuget receives both values as
        // -Properties.
        var configParam =  dotnet ? " --configuration {0}" : " -Properties \"Configuration={0};Platform={1}\"";
        var symbolsParam = dotnet ? " --include-symbols" : " -Symbols";
        var outputDirParam = dotnet ? " --output \"{0}\"" : " -OutputDirectory \"{0}\"";

        // A new folder per call keeps each project's packages apart, so collection registers only
        // what this command wrote.
        var outputDir = Path.Combine(Path.GetTempPath(), StringExtensions.GenerateRandomString(10));
        Directory.CreateDirectory(outputDir);

        var command = new System.Text.StringBuilder();
        command.AppendFormat(packCommand, project.Path);
        if (projectConfig != null)
        {
            command.AppendFormat(configParam, projectConfig.Configuration, projectConfig.Platform);
        }
        if (Context.JobConfiguration.PackageNuGetSymbols)
        {
            command.Append(symbolsParam);
        }

        if (!dotnet && Context.JobConfiguration.IncludeNuGetReferences)
        {
            command.Append(" -IncludeReferencedProjects");
        }
            
        command.AppendFormat(outputDirParam, outputDir);
        if (dotnet)
        {
            // --no-build makes dotnet pack use output that already exists, so it depends on the
            // earlier solution build having built the project.
            command.Append(" --no-build");
        }

        await this._shell.Run(new BuildScript { Script = command.ToString() });

        this.CollectNuGetPackageArtifacts(outputDir);
    }

    /// <summary>
    /// Registers every .nupkg in the folder, legacy .symbols.nupkg files included. .snupkg files
    /// are added only when the snupkg setting is on, even if the folder already holds some.
    /// </summary>
    private void CollectNuGetPackageArtifacts(string outputDir)
    {
        foreach (var file in Directory.GetFiles(outputDir, "*.nupkg"))
        {
            var artifact = new BuildArtifactModel
            {
                Type = ArtifactType.NuGetPackage,
                Path = file,
                FileName = Path.GetFileName(file)
            };
            _artifacts.AddArtifact(artifact);
        }

        // Collect symbol packages
        if (Context.JobConfiguration.UseSnupkgFormat)
        {
            foreach (var file in Directory.GetFiles(outputDir, "*.snupkg"))
            {
                var artifact = new BuildArtifactModel
                {
                    Type = ArtifactType.NuGetPackage,
                    Path = file,
                    FileName = Path.GetFileName(file)
                };
                _artifacts.AddArtifact(artifact);
            }
        }
    }

    /// <summary>
    /// Runs dotnet publish into a new temp folder for each included SDK-style project that is an
    /// ASP.NET Core or console app whose packaging setting is on, then registers that folder as an
    /// artifact.
    /// </summary>
    public async System.Threading.Tasks.Task PublishAspNetCoreConsoleApps()
    {
        if (!Context.JobConfiguration.PackageAspNetCoreProjects && !Context.JobConfiguration.PackageDotnetConsoleProjects)
        {
            return;
        }

        foreach (var project in Context.VsSolution.Projects)
        {
            // Check if project should be built
            var projectConfig = Context.VsSolution.GetProjectConfiguration(project);
            if (projectConfig?.IncludeInBuild == false)
            {
                continue;
            }

            if (!project.IsDotNetCsProj)
            {
                continue;
            }

            // A project gets past this pair only if it is an ASP.NET Core project with that
            // setting on, or a console project with its own setting on. Example: an ASP.NET Core
            // project with only console packaging enabled fails both tests and is skipped.
            if (project.ProjectType != VsProjectType.DotNetAspNetCoreProject || !Context.JobConfiguration.PackageAspNetCoreProjects)
            {
                if (project.ProjectType != VsProjectType.DotNetConsoleProject || !Context.JobConfiguration.PackageDotnetConsoleProjects)
                {
                    continue;
                }
            }

            // The folder itself becomes the artifact path; the .zip file name below is only a
            // name, and nothing is zipped here.
            var outputDir = Path.Combine(Path.GetTempPath(), StringExtensions.GenerateRandomString(10));
            Directory.CreateDirectory(outputDir);

            // No --no-build is passed, so dotnet publish builds the project itself.
            var command = this.GetDotNetPublishCommand(project.Path, outputDir);

            await this._shell.Run(new BuildScript { Script = command.ToString() });
            
            var artifact = new BuildArtifactModel
            {
                Path = outputDir,
                FileName = project.ProjectName + ".zip",
                Name = project.ProjectName
            };
            _artifacts.AddArtifact(artifact);
        }
    }

    /// <summary>
    /// Returns a builder so callers can append targets and properties. Example: version 16.0,
    /// Web.csproj, parallel on, Release|AnyCPU gives msbuild "Web.csproj" /m
    /// /p:Configuration="Release" /p:Platform="AnyCPU"
    /// /logger:"&lt;app&gt;/netfx/&lt;logger&gt;.dll".
    /// </summary>
    private System.Text.StringBuilder GetMsBuildCommand(string? visualStudioVersion, string? projectFileName, VsProjectConfiguration? projectConfig = null)
    {
        var command = new System.Text.StringBuilder();

        // Only the exact string 12.0 selects the full MSBuild path under Program Files (x86);
        // every other value, null included, uses the bare msbuild command.
        if (visualStudioVersion == "12.0")
        {
            // VS2013 is available <= 12.0 only
            command.AppendFormat(@"""{0}""", Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)"), @"MSBuild\12.0\Bin\MSBuild.exe"));
        }
        else
        {
            command.Append("msbuild");
        }

        // With a null project file the project argument is left out entirely.
        if (projectFileName != null)
        {
            command.AppendFormat(@" ""{0}""", projectFileName);
        }
        if (Context.JobConfiguration.MSBuildInParallel)
        {
            command.Append(" /m");
        }

        if (projectConfig != null)
        {
            command.AppendFormat(@" /p:Configuration=""{0}"" /p:Platform=""{1}""", projectConfig.Configuration, projectConfig.Platform);
        }
        if (!String.IsNullOrEmpty(Context.JobConfiguration.MSBuildVerbosity))
        {
            command.AppendFormat(@" /verbosity:{0}", Context.JobConfiguration.MSBuildVerbosity);
        }

        // The MSBuild command loads the logger from the netfx folder under the application
        // directory, while both dotnet commands use the msbuild-logger folder.
        var msbuildLogger = Path.Combine(EnvironmentUtility.GetApplicationDirectory(), "netfx", "Landedex.MSBuildLogger.dll");
        command.AppendFormat(@" /logger:""{0}""", msbuildLogger);

        // Disable NuGet packaging on build in case NuGet package publishing is on
        if (Context.JobConfiguration.PackageNuGetProjects)
        {
            // This stops the solution build from producing packages that PublishNuGetPackages then
            // creates again with its own pack command.
            command.Append(" /p:GeneratePackageOnBuild=false");
        }

        return command;
    }

    /// <summary>
    /// Counterpart of GetMsBuildCommand used off Windows. It takes the configuration from the
    /// global context setting rather than a per-project entry and passes no platform.
    /// </summary>
    private System.Text.StringBuilder GetDotNetBuildCommand(string? visualStudioVersion, string? projectFileName)
    {
        var command = new System.Text.StringBuilder();
        command.Append("dotnet build");

        if (projectFileName != null)
        {
            command.AppendFormat(@" ""{0}""", projectFileName);
        }

        // A null or empty configuration leaves the switch out, so dotnet uses its default
        // configuration.
        if (!String.IsNullOrEmpty(Context.Configuration))
        {
            command.AppendFormat(@" --configuration {0}", Context.Configuration);
        }            
        if (!String.IsNullOrEmpty(Context.JobConfiguration.MSBuildVerbosity))
        {
            command.AppendFormat(@" --verbosity {0}", Context.JobConfiguration.MSBuildVerbosity);
        }
        if (Context.JobConfiguration.MSBuildInParallel)
        {
            command.Append(" /m");
        }

        var msbuildLogger = Path.Combine(EnvironmentUtility.GetApplicationDirectory(), "msbuild-logger", "Landedex.MSBuildLogger.dll");
        command.AppendFormat(@" /l:""{0}""", msbuildLogger);

        // Disable NuGet packaging on build in case NuGet package publishing is on
        if (Context.JobConfiguration.PackageNuGetProjects)
        {
            command.Append(" /p:GeneratePackageOnBuild=false");
        }

        return command;
    }

    /// <summary>
    /// Example: Api.csproj, output /tmp/abc and Release give dotnet publish "Api.csproj" --output
    /// /tmp/abc --configuration Release /l:"&lt;app&gt;/msbuild-logger/&lt;logger&gt;.dll".
    /// </summary>
    private System.Text.StringBuilder GetDotNetPublishCommand(string projectFileName, string outputDirectory)
    {
        var command = new System.Text.StringBuilder();
        command.Append("dotnet publish");

        if (projectFileName != null)
        {
            command.AppendFormat(@" ""{0}""", projectFileName);
        }

        command.AppendFormat(@" --output {0}", outputDirectory);

        if (!String.IsNullOrEmpty(Context.Configuration))
        {
            command.AppendFormat(@" --configuration {0}", Context.Configuration);
        }
        if (!String.IsNullOrEmpty(Context.JobConfiguration.MSBuildVerbosity))
        {
            command.AppendFormat(@" --verbosity {0}", Context.JobConfiguration.MSBuildVerbosity);
        }

        var msbuildLogger = Path.Combine(EnvironmentUtility.GetApplicationDirectory(), "msbuild-logger", "Landedex.MSBuildLogger.dll");
        command.AppendFormat(@" /l:""{0}""", msbuildLogger);

        return command;
    }
}
