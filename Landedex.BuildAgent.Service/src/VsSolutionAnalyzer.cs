/*
 * Works out which MSBuild solution or project a build should use, starting from a source root and
 * a user-supplied relative path, and describes each project it finds. The path resolves either to
 * a file or to a folder whose top level must hold exactly one .sln or one project file. Solutions
 * are read twice: once as plain text for the Visual Studio header line, then through MSBuild's
 * SolutionFile for default configuration, platform and the project list. Each project goes through
 * ParseProject, which loads its XML and classifies it. Classification runs through a fixed
 * sequence of checks, and the first match decides the project type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Xml.Linq;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;
using Microsoft.Build.Construction;

namespace Landedex.BuildAgent.Service
{
    /// <summary>
    /// Stateless analyzer: every member is static, and results accumulate only in the VsSolution
    /// passed down the calls.
    /// </summary>
    public class VsSolutionAnalyzer
    {
        /// <summary>
        /// Returns a new VsSolution filled in by GetProjects. A TargetInvocationException raised
        /// anywhere during discovery is unwrapped, so callers see the inner exception instead of
        /// the reflection wrapper.
        /// </summary>
        public static VsSolution DiscoverProjects(string srcPath, string projectPath)
        {
            try
            {
                var solution = new VsSolution();
                GetProjects(solution, srcPath, projectPath);
                return solution;
            }
            catch (TargetInvocationException ex)
            {
                // Rethrowing the inner exception lets callers catch the real error type, such as
                // VsSolutionAnalyzerException, directly.
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Resolves projectPath under srcPath and fills solution. A file is used directly. A folder
        /// is searched only at its top level, because Directory.GetFiles is called without a search
        /// option. Every outcome other than a single usable file throws.
        /// </summary>
        private static void GetProjects(VsSolution solution, string srcPath, string projectPath)
        {
            var projectFile = FileSystemUtility.SanitizePath(projectPath);
            // Path.GetFullPath normalises the combined path, so segments such as ".." are
            // collapsed before the existence checks below.
            var candidateFile = Path.GetFullPath(Path.Combine(srcPath, projectFile));
            if (File.Exists(candidateFile))
            {
                solution.MSBuildFile = candidateFile;
                // The extension is compared case-insensitively, so "App.SLN" is parsed as a
                // solution. Any other existing file is treated as one project with no solution
                // context.
                if (Path.GetExtension(candidateFile).Equals(".sln", StringComparison.InvariantCultureIgnoreCase))
                    ParseSolution(solution, candidateFile);
                else
                    solution.Projects.Add(ParseProject(candidateFile, null));
            }
            else
            {
                // Reached when candidateFile is not a file. For example, a folder holding one .sln
                // and one .csproj matches none of the first three branches below and throws the
                // "more than one" error.
                if (Directory.Exists(candidateFile))
                {
                    // get all solution files
                    var solutionFiles = Directory.GetFiles(candidateFile, "*.sln");
                    // get all project files
                    var projectFiles = Directory.GetFiles(candidateFile, "*.*proj");

                    // The "*.*proj" pattern matches any extension ending in "proj", such as
                    // .csproj, .vbproj or .wixproj.
                    if (solutionFiles.Length == 1 && projectFiles.Length == 0)
                    {
                        // exactly one solution file exists in the root and the are no project files in the root
                        solution.MSBuildFile = Path.GetFullPath(Path.Combine(srcPath, solutionFiles[0]));
                        // Directory.GetFiles returns paths that include the already-absolute
                        // folder, so the Path.Combine above yields solutionFiles[0] itself.
                        ParseSolution(solution, solutionFiles[0]);
                    }
                    else if (projectFiles.Length == 1 && solutionFiles.Length == 0)
                    {
                        // exactly one project file exists in the root and the are no solution files in the root
                        solution.MSBuildFile = Path.GetFullPath(Path.Combine(srcPath, projectFiles[0]));
                        solution.Projects.Add(ParseProject(projectFiles[0], null));
                    }
                    else if (solutionFiles.Length == 0 && projectFiles.Length == 0)
                    {
                        // there are no either solution files or project files
                        throw new
                            VsSolutionAnalyzerException(
                            "The build phase is set to \"MSBuild\" mode (default), but no Visual Studio project or solution files were found in the root directory. If you are not building Visual Studio project switch build mode to \"Script\" and provide your custom build command.");
                    }
                    else
                    {
                        // there is more than one project or solution file in the root folder, user should explicitly specify path to the project/solution to use
                        throw new
                            Exception(
                            "Specify which project or solution file to use because the folder contains more than one project or solution file.");
                    }
                }
                else
                {
                    // Neither a file nor a folder exists at the resolved path. The message shows
                    // the sanitised relative path rather than the full path.
                    throw new
                        Exception(string.Format("Specified build project file or folder does not exist: \"{0}\"",
                                                projectFile));
                }
            }
        }

        /// <summary>
        /// First scans the raw text line by line for the Visual Studio header and maps it to a
        /// version string. For example, "# Visual Studio 15" becomes "15.0". If several header
        /// lines match, the last one wins. If none matches, VisualStudioVersion keeps whatever
        /// value it already had.
        /// </summary>
        private static void ParseSolution(VsSolution solution, string path)
        {
            using (var sr = new StreamReader(path))
            {
                string line;

                while ((line = sr.ReadLine()) != null)
                {
                    // Trim lets header lines with leading or trailing whitespace still match. The
                    // comparisons need the exact text, apart from letter case.
                    if (line.Trim().Equals("# Visual Studio 2012", StringComparison.OrdinalIgnoreCase))
                        solution.VisualStudioVersion = "11.0";
                    else if (line.Trim().Equals("# Visual Studio 2013",
                                                StringComparison.OrdinalIgnoreCase))
                        solution.VisualStudioVersion = "12.0";
                    else if (line.Trim().Equals("# Visual Studio 14",
                                                StringComparison.OrdinalIgnoreCase))
                        solution.VisualStudioVersion = "14.0";
                    else if (line.Trim().Equals("# Visual Studio 15",
                                                StringComparison.OrdinalIgnoreCase))
                        solution.VisualStudioVersion = "15.0";
                }
            }

            string currentSolutionFolder = Path.GetDirectoryName(path);
            // MSBuild's own solution parser supplies the project list and configuration data; the
            // text scan above supplies only the version.
            SolutionFile solutionFile = SolutionFile.Parse(path);
            // These defaults are later joined as "Configuration|Platform" by
            // GetProjectConfiguration to pick each project's configuration.
            solution.DefaultPlatform = solutionFile.GetDefaultPlatformName();
            solution.DefaultConfiguration = solutionFile.GetDefaultConfigurationName();

            // ProjectsInOrder keeps the order in which projects appear in the solution.
            // ParseProject returns null for solution folders, and those are skipped.
            foreach (var slnProject in solutionFile.ProjectsInOrder)
            {
                var project = ParseProject(currentSolutionFolder, slnProject);
                if (project != null)
                    solution.Projects.Add(project);
            }
        }

        /// <summary>
        /// Builds a VsProject in one of two modes. With slnProject, path is the solution's folder
        /// and the project path is resolved against it. Without slnProject, path is the project
        /// file itself and the name comes from its file name. The type is then decided from the
        /// extension and the XML, and some types replace the object with a subclass.
        /// </summary>
        private static VsProject ParseProject(string path, ProjectInSolution slnProject)
        {
            var project = new VsProject();
            // Name, type hints and configurations are available only from the solution entry. A
            // standalone project keeps empty Configurations.
            if (slnProject != null)
            {
                project.ProjectName = slnProject.ProjectName;
                var projectType = slnProject.ProjectType;
                var relativeFilePath = FileSystemUtility.SanitizePath(slnProject.RelativePath);

                // project is in a solution folder, we don't care
                if (projectType == SolutionProjectType.SolutionFolder)
                    return null;

                // Web-site projects get their type here, and that type makes the XML block below
                // skip, so their path is never checked for existence.
                if (projectType == SolutionProjectType.WebProject)
                {
                    project.ProjectType = VsProjectType.WebSite;
                }

                // Keys are the solution configuration names exactly as MSBuild reports them, for
                // example "Debug|Any CPU". GetProjectConfiguration looks them up with the same
                // shape of key.
                foreach (var configuration in slnProject.ProjectConfigurations)
                {
                    project.Configurations[configuration.Key] = new VsProjectConfiguration
                    {
                        IncludeInBuild = configuration.Value.IncludeInBuild,
                        Platform = configuration.Value.PlatformName,
                        Configuration = configuration.Value.ConfigurationName
                    };
                }

                // The relative path from the solution is resolved against the solution's folder.
                // For example, folder C:\src and "App\App.csproj" give C:\src\App\App.csproj.
                project.Path = Path.GetFullPath(Path.Combine(path, relativeFilePath));
            }
            else
            {
                // A standalone project's ProjectName is its file name without extension, so
                // "C:\src\Tool.csproj" gives "Tool".
                project.Path = path;
                project.ProjectName = Path.GetFileNameWithoutExtension(path);
            }

            // before looking at the XML, lets check the project file extension to see if the project is a VDPROJ package deployment solution
            if (Path.GetExtension(project.Path).Equals(".vdproj", StringComparison.InvariantCultureIgnoreCase))
            {
                // Returned before any existence check or XML parsing, so a .vdproj file is never
                // read.
                project.ProjectType = VsProjectType.DatabaseProjectVdproj;
                return project;
            }

            // Every branch inside needs the project XML. Only web-site projects skip it and keep
            // the ProjectType set earlier.
            if (project.ProjectType != VsProjectType.WebSite)
            {
                // Only the file name appears in the message, not the full path.
                if (!File.Exists(project.Path))
                    throw new
                        Exception(string.Format("Solution project file \"{0}\" cannot be found.", Path.GetFileName(project.Path)));

                XDocument document;
                try
                {
                    // Any parse failure is rethrown as a plain Exception with a friendlier
                    // message, and the parser's error is kept as InnerException.
                    document = XDocument.Parse(File.ReadAllText(project.Path));
                }
                catch (Exception ex)
                {
                    throw new
                        Exception(string.Format("Project file \"{0}\" is not a valid MSBuild project file which must be an XML.", Path.GetFileName(project.Path)), ex);
                }

                // Takes the first ProjectGuid among the root's namespaced PropertyGroup children,
                // with braces trimmed, so "{1234…}" parses as a Guid. If no group has one,
                // FirstOrDefault yields Guid.Empty.
                project.ProjectGuid = document.Root.Elements(GetName("PropertyGroup"))
                                              .Select(a => new
                                              {
                                                  propertyGroup = a,
                                                  guid =
                                                      a.Element(GetName("ProjectGuid"))
                                              })
                                              .Where(a => a.guid != null)
                                              .Select(a => new Guid(a.guid.Value.Trim(new[] { '{', '}' })))
                                              .FirstOrDefault();

                // ProjectTypeGuids holds values separated by semicolons, for example "{A};{B}"
                // gives two Guids. The query is lazy and runs only when Contains is called below.
                var projectTypeGuids = document.Root.Elements(GetName("PropertyGroup"))
                                              .Select(a => new
                                              {
                                                  propertyGroup = a,
                                                  projectTypeGuids =
                                                      a.Element(GetName("ProjectTypeGuids"))
                                              })
                                              .Where(a => a.projectTypeGuids != null)
                                              .SelectMany(a => a.projectTypeGuids.Value.Split(';'), (a, guid) => new Guid(guid.Trim(new[] { '{', '}' })));

                // First OutputType value in a namespaced PropertyGroup, or null if none exists.
                // The ordinal comparisons below accept null and then simply do not match.
                var projectOutputType = document.Root.Elements(GetName("PropertyGroup"))
                                                .Select(a => new
                                                {
                                                    propertyGroup = a,
                                                    projectOutputType =
                                                        a.Element(GetName("OutputType"))
                                                })
                                                .Where(a => a.projectOutputType != null)
                                                .Select(a => a.projectOutputType.Value)
                                                .FirstOrDefault();

                // Only direct children of the root in the MSBuild namespace; nested or
                // un-namespaced Import elements are not included.
                var imports = document.Root.Elements(GetName("Import"));

                // Records the SDK-style flag and NuGet-package flag before classification. Both
                // are used by the web-jobs check and kept on the plain VsProject.
                project.IsDotNetCsProj = IsDotnetCore(project, document, imports);
                if (project.IsDotNetCsProj)
                    project.DotnetNuGetPackage = IsDotNetNuGetPackage(document);

                // The checks run in order and the first match wins. OutputType is read through
                // namespaced lookups, so a project whose elements lack the MSBuild namespace has a
                // null OutputType here and falls through to the SDK-style checks further down.
                if (projectTypeGuids.Contains(WapGuid))
                    project.ProjectType = VsProjectType.WebApplication;
                else if (Path.GetExtension(project.Path).Equals(".ccproj", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The object is replaced by a subclass. Only the properties listed here carry
                    // over, so values such as IsDotNetCsProj or DotnetNuGetPackage set earlier are
                    // not copied.
                    project = new AzureCloudServiceProject
                    {
                        ProjectType = VsProjectType.AzureCloudService,
                        OutputPath = project.OutputPath,
                        Path = project.Path,
                        ProjectGuid = project.ProjectGuid,
                        ProjectName = project.ProjectName,
                        Configurations = project.Configurations,

                        // get all project guids so we can assign project names to cloud service project role references
                        RoleProjectGuids = document.Root.Descendants(GetName("ProjectReference"))
                                                   .Select(projectReference => new
                                                   {
                                                       projectReference,
                                                       projectGuid =
                                                           projectReference.Element(GetName("Project"))
                                                   })
                                                   .Where(a => a.projectGuid != null)
                                                   .Select(a => new Guid(a.projectGuid.Value.Trim(new[] { '{', '}' })))
                                                   .ToList()
                    };
                }
                else if (Path.GetExtension(project.Path).Equals(".wixproj", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Also a replacement object. OutputName is the first namespaced OutputName
                    // found, or null, and OutputType is the raw value read above.
                    project = new WixProject
                    {
                        ProjectType = VsProjectType.WixProject,
                        OutputName = document.Root.Elements(GetName("PropertyGroup"))
                                             .Select(a => new
                                             {
                                                 propertyGroup = a,
                                                 projectOutputName =
                                                     a.Element(GetName("OutputName"))
                                             })
                                             .Where(a => a.projectOutputName != null)
                                              .Select(a => a.projectOutputName.Value)
                                              .FirstOrDefault(),
                        OutputPath = project.OutputPath,
                        OutputType = projectOutputType,
                        Path = project.Path,
                        ProjectGuid = project.ProjectGuid,
                        ProjectName = project.ProjectName,
                        Configurations = project.Configurations
                    };
                }
                else if (imports != null &&
                    (imports.Where(t => t.Attribute("Project").Value.IndexOf("webjobs.targets", StringComparison.OrdinalIgnoreCase) != -1).Any() ||
                    imports.Where(t => t.Attribute("Project").Value.IndexOf("Microsoft.Web.WebJobs.Publish.targets", StringComparison.OrdinalIgnoreCase) != -1).Any()) || RefersWebJobsPublish(document, project.IsDotNetCsProj))
                {
                    // Reached when an Import's Project path contains either web-jobs targets name,
                    // ignoring letter case, or when a PackageReference names the WebJobs publish
                    // package.
                    project.ProjectType = VsProjectType.WebJobs;
                }
                else if ("Exe".Equals(projectOutputType, StringComparison.OrdinalIgnoreCase))
                    project.ProjectType = VsProjectType.ExecutableApplication;
                else if ("WinExe".Equals(projectOutputType, StringComparison.OrdinalIgnoreCase))
                    project.ProjectType = VsProjectType.WindowsApplication;
                else if ("Library".Equals(projectOutputType, StringComparison.OrdinalIgnoreCase))
                    project.ProjectType = VsProjectType.ClassLibrary;
                else if (new[] { ".props", ".xml", ".fsproj" }.Any(s => Path.GetExtension(project.Path).Equals(s, StringComparison.InvariantCultureIgnoreCase)))
                    project.ProjectType = VsProjectType.Unsupported;
                else if (IsDotnetCore(project, document, imports))
                {
                    // Set again because this branch can be reached even if the earlier call
                    // already returned true but none of the checks above matched.
                    project.IsDotNetCsProj = true;

                    // The order decides overlaps. A project that is both packable and an Exe
                    // becomes DotNetNuGet. A test project that references any Microsoft.AspNetCore
                    // package becomes AspNetApplication. If none of the four checks matches,
                    // ProjectType keeps its earlier value.
                    if (IsDotNetNuGetPackage(document))
                        project.ProjectType = VsProjectType.DotNetNuGet;
                    else if (IsDotNetConsoleApp(document))
                        project.ProjectType = VsProjectType.DotNetExeApplication;
                    else if (IsAspNetCoreApp(document))
                        project.ProjectType = VsProjectType.AspNetApplication;
                    else if (IsDotNetTest(document))
                        project = new DotnetCoreTestProject
                        {
                            ProjectType = VsProjectType.DotNetTest,
                            IsDotNetCsProj = true,
                            OutputPath = project.OutputPath,
                            Path = project.Path,
                            ProjectGuid = project.ProjectGuid,
                            ProjectName = project.ProjectName,
                            Configurations = project.Configurations,
                            TestRunner = GetTestRunner(document),
                            TestLogger = GetTestLogger(document),
                        };
                }
                else
                    project.ProjectType = VsProjectType.Unknown;
            }

            // The returned object may be a subclass created above, not the instance created at the
            // start.
            return project;
        }

        /// <summary>
        /// Picks the project's configuration entry for the solution defaults. It returns null when
        /// either default is missing or the project has no configurations, as for a standalone
        /// project, and throws when the combined key is absent.
        /// </summary>
        public static VsProjectConfiguration GetProjectConfiguration(VsSolution solution, VsProject project)
        {
            if (solution.DefaultConfiguration == null || solution.DefaultPlatform == null || project.Configurations.Count == 0)
                return null;

            // For example, DefaultConfiguration "Release" and DefaultPlatform "x64" give the key
            // "Release|x64", which must match a key stored by ParseProject.
            string name = string.Format("{0}|{1}", solution.DefaultConfiguration, solution.DefaultPlatform);

            if (!project.Configurations.ContainsKey(name))
                throw new Exception(string.Format("Project configuration not found: Project={0}, Configuration={1}, Platform={2}.", project.ProjectName, solution.DefaultConfiguration, solution.DefaultPlatform));

            return project.Configurations[name];
        }

        /// <summary>
        /// ParseProject classifies a project as WebApplication when this Guid appears among its
        /// ProjectTypeGuids.
        /// </summary>
        private static readonly Guid WapGuid = new Guid("349c5851-65df-11da-9384-00065b846f21");

        /// <summary>
        /// Returns true only when every nested test passes. The file must be a .csproj. Some
        /// un-namespaced Project element must carry an Sdk attribute. The root must not be a
        /// namespaced Project with ToolsVersion. No Import may mention the common props, C# targets
        /// or test-tools targets. TargetFramework or TargetFrameworks must be present, and
        /// TargetFrameworkVersion must be absent. For example, &lt;Project
        /// Sdk="Microsoft.NET.Sdk"&gt; containing a TargetFramework element passes.
        /// </summary>
        private static bool IsDotnetCore(VsProject project, XDocument document, IEnumerable<XElement> imports)
        {
            if (Path.GetExtension(project.Path).Equals(".csproj", StringComparison.InvariantCultureIgnoreCase))
            {
                // Descendants with a bare name matches only elements without a namespace, so a
                // root that declares the MSBuild namespace fails this test.
                if (document.Descendants("Project").Where(t => t.Attribute("Sdk") != null).Any())
                {
                    // document.Elements returns only the root element, so this checks whether the
                    // root is a namespaced Project carrying ToolsVersion.
                    if (!document
                        .Elements(GetName("Project"))
                        .Where(t => t.Attribute("ToolsVersion") != null)
                        .Any())
                    {
                        // imports holds only namespaced Import elements, so these three checks can
                        // reject a project only when such imports are present.
                        if (! imports.Where(t => t.Attribute("Project").Value.IndexOf("Microsoft.Common.props", StringComparison.OrdinalIgnoreCase) != -1)
                            .Any())
                        {
                            if (! imports.Where(t => t.Attribute("Project").Value.IndexOf("Microsoft.CSharp.targets", StringComparison.OrdinalIgnoreCase) != -1)
                                .Any())
                            {
                                if (! imports.Where(t => t.Attribute("Project").Value.IndexOf("Microsoft.TestTools.targets", StringComparison.OrdinalIgnoreCase) != -1)
                                    .Any())
                                {
                                    // These framework elements are also matched by bare name, so
                                    // they must be un-namespaced to count.
                                    if (document.Descendants("TargetFramework").Any()
                                        || document.Descendants("TargetFrameworks").Any())
                                    {
                                        // .NET Framework projects can either have TargetFrameworkVersion in the outdated new-line xml format or TargetFramework or TargetFrameworks elements in the new compressed xml format
                                        if (!document.Descendants("TargetFrameworkVersion").Any())
                                        {
	                                        return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether an SDK-style project produces a NuGet package. An IsPackable value that
        /// parses as a boolean decides the result outright, so "false" wins even when PackageId is
        /// present. Otherwise, any listed package property inside a PropertyGroup makes it a
        /// package.
        /// </summary>
        private static bool IsDotNetNuGetPackage(XDocument document)
        {
            bool isPackable = false;
            // bool.TryParse accepts "true" or "false" in any letter case. A value such as "yes"
            // fails to parse and falls through to the property scan.
            if (document.Descendants("PropertyGroup").Descendants("IsPackable").Any() &&
                bool.TryParse(document.Descendants("PropertyGroup").Descendants("IsPackable").FirstOrDefault().Value, out isPackable))
                return isPackable;

            // Presence alone counts; the element's value is never read. Even an empty <Version/>
            // returns true.
            string[] packageProperies = new[] {
                "GeneratePackageOnBuild",
                "PackageId",
                "PackageVersion",
                "PackageVersionPrefix",
                "PackageVersionSuffix",
                "Authors",
                "Title",
                "Description",
                "Copyright",
                "PackageRequireLicenseAcceptance",
                "PackageLicenseUrl",
                "PackageProjectUrl",
                "PackageIconUrl",
                "PackageTags",
                "PackageReleaseNotes",
                "RepositoryUrl",
                "RepositoryType",   // VS2019 https://devblogs.microsoft.com/nuget/enhancing-integration-between-net-formatted-repositories-and-nuget/
                "Version"           // VS2019 replaces VersionPrefix and VersionSuffix
            };

            // Returns at the first property found, so the order of the array affects only speed,
            // not the result.
            foreach (string property in packageProperies)
            {
                if (document.Descendants("PropertyGroup").Descendants(property).Any())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when any PackageReference Include contains "Microsoft.NET.Test.Sdk", ignoring
        /// letter case. A reference without an Include attribute is skipped.
        /// </summary>
        private static bool IsDotNetTest(XDocument document)
        {

            // Bare-name lookups, so only un-namespaced ItemGroup and PackageReference elements are
            // seen.
            IEnumerable<XElement> packageReferences = document.Descendants("ItemGroup").Descendants("PackageReference").ToList<XElement>();
            //Check Microsoft.NET.Test.Sdk in PackageReference for dotnet core tests
            if (packageReferences.Any())
            {
                if (packageReferences.Where(r => r.Attribute("Include") != null && r.Attribute("Include").Value.IndexOf("Microsoft.NET.Test.Sdk", StringComparison.OrdinalIgnoreCase) != -1).Any())
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// True when any PackageReference Include contains "Microsoft.AspNetCore", such as
        /// Microsoft.AspNetCore.Mvc, or when the root's Sdk attribute equals
        /// "Microsoft.NET.Sdk.Web".
        /// </summary>
        private static bool IsAspNetCoreApp(XDocument document)
        {

            IEnumerable<XElement> packageReferences = document.Descendants("ItemGroup").Descendants("PackageReference").ToList<XElement>();
            if (packageReferences.Any())
            {
                // Substring matching means any package whose name contains the prefix counts,
                // ignoring letter case.
                if (packageReferences.Where(r => r.Attribute("Include") != null && r.Attribute("Include").Value.IndexOf("Microsoft.AspNetCore", StringComparison.OrdinalIgnoreCase) != -1).Any())
                    return true;
            }

            // ASP.NET Core MVC web apps and Blazor server apps have the ProjectSDK set to Microsoft.NET.Sdk.Web
            if (document.Root.Attribute("Sdk") != null && document.Root.Attribute("Sdk").Value == "Microsoft.NET.Sdk.Web")
                return true;

            return false;
        }

        // Console app: output type exe
        private static bool IsDotNetConsoleApp(XDocument document)
        {
            // Only the first OutputType is compared, and it must equal "Exe" exactly, ignoring
            // case. "WinExe" does not match.
            if (document.Descendants("PropertyGroup").Descendants("OutputType").Any() && 
                document.Descendants("PropertyGroup").Descendants("OutputType").FirstOrDefault().Value.Equals("Exe", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;

        }

        /// <summary>
        /// Looks for a PackageReference whose Include contains the WebJobs publish package name.
        /// SDK-style projects are searched by bare names at any depth; other projects only through
        /// namespaced ItemGroup children of the root.
        /// </summary>
        private static bool RefersWebJobsPublish(XDocument document, bool dotnetСsproj)
        {
            IEnumerable<XElement> packageReferences = null;
            // The flag picks the lookup style, because SDK-style files lack the MSBuild namespace
            // and the namespaced query would find nothing in them.
            if (dotnetСsproj)
            {
                packageReferences = document.Descendants("ItemGroup").Descendants("PackageReference").ToList<XElement>();
            }
            else
            {
                // Only PackageReference elements directly inside namespaced ItemGroup children of
                // the root are included here.
                packageReferences = document.Root.Elements(GetName("ItemGroup")).Elements(GetName("PackageReference")).ToList<XElement>();
            }
            if (packageReferences.Any())
            {
                if (packageReferences.Where(r => r.Attribute("Include") != null && r.Attribute("Include").Value.IndexOf("Microsoft.Web.WebJobs.Publish", StringComparison.OrdinalIgnoreCase) != -1).Any())
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the logger package name when a PackageReference Include contains it, ignoring
        /// letter case. Otherwise it returns an empty string, never null.
        /// </summary>
        private static string GetTestLogger(XDocument document)
        {
            IEnumerable<XElement> packageReferences = document.Descendants("ItemGroup").Descendants("PackageReference").ToList<XElement>();
            if (packageReferences.Any())
            {
                if (packageReferences.Where(r => r.Attribute("Include") != null && r.Attribute("Include").Value.IndexOf("Landedex.TestLogger", StringComparison.OrdinalIgnoreCase) != -1).Any())
                {
                    return ("Landedex.TestLogger");
                }
            }
            return "";
        }

        /// <summary>
        /// Checks runner families in a fixed order: MSTest, then xUnit, then NUnit. The first
        /// family whose paired packages are both referenced wins. If none matches, it falls back to
        /// VSTest.
        /// </summary>
        private static DotnetCoreTestRunner GetTestRunner(XDocument document)
        {
            
            IEnumerable<XElement> packageReferences = document.Descendants("ItemGroup").Descendants("PackageReference");

            if (packageReferences.Any())
            {
                // MSTest needs both the adapter and the framework package. A project referencing
                // only MSTest.TestAdapter falls through to the next checks.
                if (packageReferences.Where(r => r.Attribute("Include") != null && r.Attribute("Include").Value.IndexOf("MSTest.TestAdapter", StringComparison.OrdinalIgnoreCase) != -1).Any())
                {
                    if (packageReferences.Where(r => r.Attribute("Include") != null && r.Attribute("Include").Value.IndexOf("MSTest.TestFramework", StringComparison.OrdinalIgnoreCase) != -1).Any())
                        return DotnetCoreTestRunner.MSTest;
                }
            }

            if (packageReferences.Any())
            {
                // Any Include containing "xunit.runner.visualstudio" also contains "xunit", so
                // that runner package alone satisfies both conditions.
                if (packageReferences.Where(r => r.Attribute("Include") != null && r.Attribute("Include").Value.IndexOf("xunit", StringComparison.OrdinalIgnoreCase) != -1).Any())
                {
                    if (packageReferences.Where(r => r.Attribute("Include") != null && r.Attribute("Include").Value.IndexOf("xunit.runner.visualstudio", StringComparison.OrdinalIgnoreCase) != -1).Any())
                        return DotnetCoreTestRunner.XUnit;
                }
            }

            if (packageReferences.Any())
            {
                // In the same way, "NUnit3TestAdapter" contains "NUnit" when letter case is
                // ignored, so the adapter reference alone selects NUnit.
                if (packageReferences.Where(r => r.Attribute("Include") != null && r.Attribute("Include").Value.IndexOf("NUnit", StringComparison.OrdinalIgnoreCase) != -1).Any())
                {
                    if (packageReferences.Where(r => r.Attribute("Include") != null && r.Attribute("Include").Value.IndexOf("NUnit3TestAdapter", StringComparison.OrdinalIgnoreCase) != -1).Any())
                        return DotnetCoreTestRunner.Nunit;
                }
            }

            // unknown test adapter
            return DotnetCoreTestRunner.VSTest;
        }

        /// <summary>
        /// Names an element in the MSBuild XML namespace used by classic project files. Lookups
        /// through GetName match only elements in that namespace, while the bare-name lookups above
        /// match only un-namespaced elements.
        /// </summary>
        private static XName GetName(string name)
        {
            return XName.Get(name, "http://schemas.microsoft.com/developer/msbuild/2003");
        }
    }
}
