/*
 * Rewrites version numbers in the cloned sources before the build. PatchAssemblyInfo edits the
 * AssemblyVersion, AssemblyFileVersion and AssemblyInformationalVersion attributes in matching
 * AssemblyInfo files, and PatchDotnetCsproj edits version properties in matching SDK-style project
 * files. Both expand the keys version, build and branch and then environment variables in each
 * format string from the job configuration. Each method checks a flag in IBuildState first and
 * records it after patching, so when the state keeps that flag a later call does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class VersioningService : IVersioningService
    {
        private IBuildContextService _contextService;
        private IRemoteConsole _console;
        private IBuildState _buildState;

        /// <summary>
        /// The context is fetched on first use, not in the constructor, so this service can be
        /// built before BuildContextService.Set runs; after that first fetch, later Set calls are
        /// not seen.
        /// </summary>
        private readonly Lazy<BuildContext> _lazyBuildContext;

        private BuildContext Context
        {
            get { return _lazyBuildContext.Value; }
        }

        public VersioningService(IBuildContextService contextService, IRemoteConsole console, IBuildState buildState)
        {
            _contextService = contextService;
            _console = console;
            _buildState = buildState;
            _lazyBuildContext = new Lazy<BuildContext>(() => _contextService.GetBuildContext());
        }

        public void PatchAssemblyInfo()
        {
            // Patching runs only when the job enables it and the state holds no
            // "PatchedAssemblyInfo" value.
            if (!(Context.JobConfiguration.PatchAssemblyInfo && _buildState.GetValue("PatchedAssemblyInfo") == null))
                return;

            _console.WriteLine("Patching AssemblyInfo", ConsoleColor.Cyan);

            var assemblyVersionPattern = new Regex(@"(AssemblyVersion(Attribute)?\s*\(\s*\"")(.*)(\""\s*\))",
                RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
            var assemblyFileVersionPattern = new Regex(@"(AssemblyFileVersion(Attribute)?\s*\(\s*\"")(.*)(\""\s*\))",
                RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
            var assemblyInformationalVersionPattern = new Regex(
                @"(AssemblyInformationalVersion(Attribute)?\s*\(\s*\"")(.*)(\""\s*\))",
                RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

            var assemblyInfoPath = Context.JobConfiguration.AssemblyInfoFile;
            if (string.IsNullOrEmpty(assemblyInfoPath))
            {
                _console.WriteLine("AssemblyInfo file parameter is empty", ConsoleColor.Yellow);
                
                return;
            }
            // Only the exact value AssemblyInfo.*, in any case, becomes a recursive glob; any
            // other value is used as given.
            if (assemblyInfoPath.Equals("AssemblyInfo.*", StringComparison.InvariantCultureIgnoreCase))
            {
                assemblyInfoPath = "**/AssemblyInfo.*";
            }

            var assemblyInfos = new List<FileSystemUtility.FastScanItem>();
            // The glob uses the path with environment variables expanded, while the suffix test
            // below uses the raw path. So Properties\AssemblyInfo.cs matches any file whose full
            // path ends with that text, in any case.
            var fileGlob = new FileGlob(assemblyInfoPath.SubstituteEnvironmentVariables(Context.EnvironmentVariables));

            FileSystemUtility.FastScan(Context.BuildFolder, item =>
            {
                if (!item.IsFolder)
                {
                    if (item.FullPath.EndsWith(assemblyInfoPath, StringComparison.OrdinalIgnoreCase) || fileGlob.IsMatch(item.RelativePath))
                    {
                        assemblyInfos.Add(item);
                    }
                }
            });

            if (assemblyInfos.Count > 0)
            {
                foreach (var a in assemblyInfos)
                {
                    _console.Write($"Patching {a.RelativePath}...");

                    var hasBom = false;
                    var assemblyInfoSource = ReadTextFile(a.FullPath, out hasBom);

                    var substitutes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        {"version", Context.BuildVersion},
                        {"build", Context.BuildNumber.ToString()},
                        {"branch", Context.RepositoryBranch}
                    };

                    // An empty format leaves that attribute untouched.
                    if (!string.IsNullOrEmpty(Context.JobConfiguration.AssemblyVersionFormat))
                    {
                        var assemblyVersion = Context.JobConfiguration.AssemblyVersionFormat.Substitute(substitutes).SubstituteEnvironmentVariables(Context.EnvironmentVariables);
                        // GetBareVersion throws on a value like 1.2.3+meta. The exception leaves
                        // PatchAssemblyInfo, so files written earlier stay patched and the flag is
                        // not recorded. The braces in ${1} and ${4} stop a version starting with a
                        // digit from forming a group number, such as $11 for 1.2.
                        assemblyInfoSource = assemblyVersionPattern.Replace(assemblyInfoSource, $"${{1}}{GetBareVersion(assemblyVersion)}${{4}}");
                    }

                    if (!string.IsNullOrEmpty(Context.JobConfiguration.AssemblyFileVersionFormat))
                    {
                        var assemblyFileVersion = Context.JobConfiguration.AssemblyFileVersionFormat.Substitute(substitutes).SubstituteEnvironmentVariables(Context.EnvironmentVariables);
                        assemblyInfoSource = assemblyFileVersionPattern.Replace(assemblyInfoSource, $"${{1}}{GetBareVersion(assemblyFileVersion)}${{4}}");
                    }

                    if (!string.IsNullOrEmpty(Context.JobConfiguration.AssemblyInformationalVersionFormat))
                    {
                        var assemblyInformationalVersion = Context.JobConfiguration.AssemblyInformationalVersionFormat.Substitute(substitutes).SubstituteEnvironmentVariables(Context.EnvironmentVariables);
                        // The informational version keeps its full text, so 1.2.3-beta is written
                        // unchanged.
                        assemblyInfoSource = assemblyInformationalVersionPattern.Replace(assemblyInfoSource, $"${{1}}{assemblyInformationalVersion}${{4}}");
                    }

                    // Keeps the byte order mark as it was: Encoding.UTF8 writes a UTF-8 BOM, and
                    // WriteAllText without an encoding writes UTF-8 without one.
                    if (hasBom)
                    {
                        File.WriteAllText(a.FullPath, assemblyInfoSource, Encoding.UTF8);
                    }
                    else
                    {
                        File.WriteAllText(a.FullPath, assemblyInfoSource);
                    }

                    _console.WriteLine("OK", ConsoleColor.Green);
                }
            }
            else
            {
                _console.WriteLine($"No AssemblyInfo files found matching '{assemblyInfoPath}'", ConsoleColor.Yellow);
            }

            // The flag is recorded even when no file matched.
            _buildState.SetValue("PatchedAssemblyInfo", "true");
        }

        public void PatchDotnetCsproj()
        {
            // Same guard as PatchAssemblyInfo, written with the negation spread over both
            // conditions.
            if (!Context.JobConfiguration.PatchDotnetCsproj || _buildState.GetValue("PatchedDotnetCsproj") != null)
                return;

            _console.WriteLine("Patching .NET Core .csproj files", ConsoleColor.Cyan);

            string dotnetCsprojFilePath = Context.JobConfiguration.DotnetCsprojFile;
            if (string.IsNullOrEmpty(dotnetCsprojFilePath))
            {
                _console.WriteLine(".NET Core .csproj file parameter is empty", ConsoleColor.Yellow);

                return;
            }

            var substitutes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {"version", Context.BuildVersion},
                {"build", Context.BuildNumber.ToString()},
                {"branch", Context.RepositoryBranch}
            };

            var filesToPatch = new List<FileSystemUtility.FastScanItem>();
            var fileGlob = new FileGlob(dotnetCsprojFilePath.SubstituteEnvironmentVariables(Context.EnvironmentVariables));
            var classicNetProjects = new List<string>();

            FileSystemUtility.FastScan(Context.BuildFolder, item =>
            {
                if (!item.IsFolder)
                {
                    // Files match by raw path suffix or by the glob, as in PatchAssemblyInfo.
                    if (item.FullPath.EndsWith(dotnetCsprojFilePath, StringComparison.OrdinalIgnoreCase) || fileGlob.IsMatch(item.RelativePath))
                    {
                        // Only the first project the analyzer reports decides the file. A null
                        // result, no projects, or any other project type puts the file on the
                        // skipped list.
                        VsSolution vsProject = VsSolutionAnalyzer.DiscoverProjects(Context.BuildFolder, item.FullPath);
                        if (vsProject is not null && vsProject.Projects.Any())
                        {
                            VsProject singleProject = vsProject.Projects.FirstOrDefault();

                            // It is not enough to detect .NET Core only, since .NET 5.0 uses SDK-style .NET Standard projects
                            if (singleProject.IsDotNetCsProj || singleProject.ProjectType == VsProjectType.DotNet5)
                            {
                                filesToPatch.Add(item);
                                // This return only ends the callback for this file; the scan goes
                                // on with the next item.
                                return;
                            }
                        }

                        classicNetProjects.Add(item.RelativePath);
                    }
                }
            });

            if (classicNetProjects is not null && classicNetProjects.Any())
            {
                if (classicNetProjects.Count == 1)
                {
                    _console.WriteLine($"Presumably {classicNetProjects.FirstOrDefault()} is not .NET Core .csproj file, patching skipped", ConsoleColor.Yellow);
                }
                else
                {
                    _console.WriteLine($"Patching skipped for the following files: {String.Join(", ", classicNetProjects)}. Reason is that presumably they are not .NET Core .csproj files.", ConsoleColor.Yellow);
                }
            }

            // With nothing to patch the method returns before recording its flag, unlike
            // PatchAssemblyInfo.
            if (!filesToPatch.Any())
            {
                _console.WriteLine($"No .NET Core .csproj files found", ConsoleColor.Yellow);
                return;
            }

            foreach (var fileToPatch in filesToPatch)
            {
                // Each file is parsed once, updated for six properties, and saved back over the
                // same path.
                XDocument csprojFile = XDocument.Parse(File.ReadAllText(fileToPatch.FullPath));

                UpdateCsprojProperty(substitutes, Context.EnvironmentVariables, fileToPatch.RelativePath, csprojFile, "Version", Context.JobConfiguration.DotnetCsprojVersionFormat);
                UpdateCsprojProperty(substitutes, Context.EnvironmentVariables, fileToPatch.RelativePath, csprojFile, "VersionPrefix", Context.JobConfiguration.DotnetCsprojVersionPrefixFormat);
                UpdateCsprojProperty(substitutes, Context.EnvironmentVariables, fileToPatch.RelativePath, csprojFile, "PackageVersion", Context.JobConfiguration.DotnetCsprojPackageVersionFormat);
                UpdateCsprojProperty(substitutes, Context.EnvironmentVariables, fileToPatch.RelativePath, csprojFile, "AssemblyVersion", Context.JobConfiguration.DotnetCsprojAssemblyVersionFormat);
                UpdateCsprojProperty(substitutes, Context.EnvironmentVariables, fileToPatch.RelativePath, csprojFile, "FileVersion", Context.JobConfiguration.DotnetCsprojFileVersionFormat);
                UpdateCsprojProperty(substitutes, Context.EnvironmentVariables, fileToPatch.RelativePath, csprojFile, "InformationalVersion", Context.JobConfiguration.DotnetCsprojInformationalVersionFormat);

                csprojFile.Save(fileToPatch.FullPath);
            }

            _buildState.SetValue("PatchedDotnetCsproj", "true");
        }

        private void UpdateCsprojProperty(Dictionary<string, string> variables, IDictionary<string, string> environmentVariables, string relativePath, XDocument document, string csprojProperty, string jobConfigProperty)
        {
            // An empty format skips the property. Element names are matched without an XML
            // namespace, and a property is changed only if it already exists under some
            // PropertyGroup; it is never added.
            if (!string.IsNullOrEmpty(jobConfigProperty))
            {
                var csprojVersions = document
                    .Descendants("PropertyGroup")
                    .Descendants(csprojProperty);

                if (csprojVersions.Any())
                {
                    _console.Write($"Patching {csprojProperty} in {relativePath}...");
                    // Only the first match in document order changes: with Version in two
                    // PropertyGroups, the second keeps its old value. Unlike the assembly
                    // attributes, the text is not cut down by GetBareVersion.
                    csprojVersions.FirstOrDefault().Value = jobConfigProperty.Substitute(variables).SubstituteEnvironmentVariables(environmentVariables);
                    _console.WriteLine("OK", ConsoleColor.Green);
                }
            }
        }

        /// <summary>
        /// Reads the whole file and reports whether it started with a byte order mark.
        /// </summary>
        private string ReadTextFile(string path, out bool bom)
        {
            var utf8 = new UTF8Encoding(false);

            using (var reader = new StreamReader(path, utf8))
            {
                var content = reader.ReadToEnd();
                // StreamReader detects a BOM by default and then switches CurrentEncoding to the
                // detected encoding, which is not equal to this no-BOM UTF8Encoding. A file with a
                // UTF-16 BOM thus also reports true and is written back as UTF-8 with a BOM.
                bom = !reader.CurrentEncoding.Equals(utf8);

                return content;
            }
        }

        /// <summary>
        /// Strips legacy suffix from full assembly version specification
        /// </summary>
        /// <param name="fullVersion">Full assembly version</param>
        /// <returns>Legacy assembly version</returns>
        private string GetBareVersion(string fullVersion) 
        {
            // Accepts one to four dot-separated numeric parts with an optional suffix that starts
            // with "-". For example 1.2.3-beta gives 1.2.3, and 7 gives 7, while 1.2.3.4.5 or v1.0
            // throws.
            var versionMatch = Regex.Match(fullVersion, @"^(?<version>(\d+\.){0,3}(\d+))(?<suffix>-.+)?$", RegexOptions.IgnoreCase);
            if (versionMatch.Success)
                return versionMatch.Groups["version"].Value;

            throw new ArgumentException("Wrong version format for assembly patching: " + fullVersion);
        }
    }
}
