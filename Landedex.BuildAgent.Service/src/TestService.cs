/*
 * Runs a build's test phase according to the job's TestMode. "none" returns at once, "script" runs
 * the user's test scripts, and "auto" discovers and runs tests itself, with before_test and
 * after_test scripts run around either path. In auto mode on Windows, the build folder is first
 * scanned for assemblies that reference mscorlib. Every injected ITestRunner inspects those
 * assemblies and produces run commands. Next, one "dotnet test" command is built for each .NET
 * Core test project in the solution. All commands go through the shell service, and a "TestsRun"
 * flag in the build state keeps auto discovery from repeating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Landedex.Utilities;
using Landedex.BuildAgent.Models;
using System.IO;

namespace Landedex.BuildAgent.Service
{
	public class TestService : ITestService
	{
		/// <summary>
		/// Every runner sees each discovered assembly and later contributes its own run commands.
		/// </summary>
		private IEnumerable<ITestRunner> _testRunners;

		private IBuildContextService _contextService;
		private IRemoteConsole _console;
		private IBuildState _buildState;
		private IShellService _shell;

		private readonly Lazy<BuildContext> _lazyBuildContext;
		private BuildContext Context { get { return _lazyBuildContext.Value; } }

		public TestService(IBuildContextService contextService, IRemoteConsole console, IBuildState buildState, IEnumerable<ITestRunner> testRunners, IShellService shell)
		{
			_contextService = contextService;
			_console = console;
			_buildState = buildState;
			_testRunners = testRunners;
			_shell = shell;
			_lazyBuildContext = new Lazy<BuildContext>(() => _contextService.GetBuildContext());
		}

		public async Task RunTests()
		{
			System.Diagnostics.Trace.TraceInformation("Tests started");
			if (Context.JobConfiguration.TestMode == "none")
				return;

			// before_test runs in every mode except "none", even when the auto tests below are
			// skipped because they already ran.
			await _shell.Run(Context.JobConfiguration.BeforeTestScripts, "before_test", false, false);
			// The flag is set only after both auto runs finish. A later call in the same build
			// skips discovery but still runs the before and after scripts.
			if (Context.JobConfiguration.TestMode == "auto" && _buildState.GetValue("TestsRun") == null)
			{
				_console.WriteLine("Running \"test\" phase", ConsoleColor.Gray, null);
				// Assembly scanning happens only on Windows, while .NET Core projects are tried on
				// every platform.
				if (RuntimeInfo.IsWindows)
				{
					await RunDotnetTests();
				}
				await RunDotnetCoreTests();
				_buildState.SetValue("TestsRun", "true");
			}
			else if (Context.JobConfiguration.TestMode == "script")
			{
				await _shell.Run(Context.JobConfiguration.TestScripts, "test_script", false, false);
			}
			await _shell.Run(Context.JobConfiguration.AfterTestScripts, "after_test", false, false);
		}
		
		/// <summary>
		/// Pairs a configured assembly path with a glob built from it, so a file can match by exact
		/// path, by path suffix or by pattern.
		/// </summary>
		private class TestAssemblyLookup
		{
			public string Path { get; set; }
			public FileGlob Glob { get; set; }
		}

		private async Task RunDotnetTests()
		{
			System.Diagnostics.Trace.TraceInformation("Tests started");
			var scripts = new List<BuildScript>();
			_console.Write("Discovering .NET tests...", ConsoleColor.Cyan, null);
			var SLASH = Path.DirectorySeparatorChar.ToString();
			var testCategories = Context.JobConfiguration.TestCategories.Select(c => c.Value).ToList();
			// Any mode other than "exclude" (case ignored) means the listed categories are
			// included.
			var excludeTestCategories = "exclude".Equals(Context.JobConfiguration.TestCategoriesMode, StringComparison.OrdinalIgnoreCase);
			var lookups = new TestAssemblyLookup[Context.JobConfiguration.TestAssemblies.Count];
			var excludeTestAssemblies = "exclude".Equals(Context.JobConfiguration.TestAssembliesMode, StringComparison.OrdinalIgnoreCase);
			for (var i = 0; i < lookups.Length; i++)
			{
				// Each configured path is sanitized and then expanded with environment variables.
				// It must stay inside the build folder, so absolute paths and paths starting with
				// "..\" or "../" throw before scanning starts.
				var gpath = FileSystemUtility.SanitizeRepoRelativePath(Context.JobConfiguration.TestAssemblies[i].Value).SubstituteEnvironmentVariables(Context.EnvironmentVariables);
				if (!FileSystemUtility.IsRelativePath(gpath))
				{
					throw new Exception($"Test assembly path {Context.JobConfiguration.TestAssemblies[i].Value} is not a relative path. Please set it relative to build folder {Context.BuildFolder}");
				}
				if (gpath.StartsWith(".." + SLASH))
				{
					throw new Exception(
						$"Test assembly path {Context.JobConfiguration.TestAssemblies[i].Value} starts with '..{SLASH}'. " +
						$"Only child items to the build folder {Context.BuildFolder} are supported now");
				}
				lookups[i] = new TestAssemblyLookup()
				{
					Path = gpath,
					Glob = new FileGlob(gpath)
				};
			}

			// Only assemblies that reference mscorlib are offered to the runners. A file that
			// fails analysis is traced and skipped, so one unreadable binary does not end the
			// scan.
			void AddTestAssemblyByPath(string fullPath)
			{
				try
				{
					var assemblyInfo = AssemblyAnalyzer.Analyze(fullPath);
					if (assemblyInfo.References.Any(r => r.Name.Equals("mscorlib", StringComparison.OrdinalIgnoreCase)))
					{
						foreach (var testRunner in _testRunners)
						{
							testRunner.DiscoverAssembly(assemblyInfo);
						}
					}
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.TraceError("Error discovering tests in assembly {0}: {1}", fullPath, ex.ToString());
				}
			}

			FileSystemUtility.FastScan(Context.BuildFolder, item =>
			{
				var ext = Path.GetExtension(item.FullPath).ToLowerInvariant();
				// Folders, anything under a packages or obj directory, and files other than .dll
				// or .exe are ignored. Padding the names with separators keeps a file such as
				// packages.dll from counting as a folder match.
				if (item.IsFolder || item.FullPath.IndexOf(SLASH + "packages" + SLASH, StringComparison.OrdinalIgnoreCase) != -1
					|| item.FullPath.IndexOf(SLASH + "obj" + SLASH, StringComparison.OrdinalIgnoreCase) != -1
					|| (ext != ".dll" && ext != ".exe"))
				{
					return;
				}
					
				// When no assemblies are configured, every remaining binary is analyzed.
				if (lookups.Length == 0)
				{
					AddTestAssemblyByPath(item.FullPath);
				}
				else
				{
					// In exclude mode, the first matching lookup returns from the callback so the
					// file is dropped, and a file that matches none falls through to the add
					// below. For example, excluding "tests\Old.dll" drops bin\tests\Old.dll by
					// suffix but adds bin\App.dll.
					foreach (var t in lookups)
					{
						if (item.RelativePath.Equals(t.Path, StringComparison.OrdinalIgnoreCase) || item.RelativePath.EndsWith(SLASH + t.Path, StringComparison.OrdinalIgnoreCase) || t.Glob.IsMatch(item.RelativePath))
						{
							if (excludeTestAssemblies)
								return;
							AddTestAssemblyByPath(item.FullPath);
						}
					}
				}
				if (excludeTestAssemblies)
					AddTestAssemblyByPath(item.FullPath);
			});
			_console.WriteLine("OK", ConsoleColor.Cyan, null);
		
			foreach (var testRunner in _testRunners)
			{
				// Runners build their commands from the assemblies they discovered above, filtered
				// by the configured categories.
				foreach (var cmd in testRunner.GetRunCommands(testCategories, excludeTestCategories))
				{
					scripts.Add(new BuildScript() { Script = cmd.ToString() });
				}
			}
			// The warning is informational only; the empty list is still passed to the shell.
			if (scripts.Count == 0)
			{
				_console.WriteLine("No .NET assemblies with tests found.", ConsoleColor.Yellow, null);
			}
			await _shell.Run(scripts, null, false, false);
		}

		private async Task RunDotnetCoreTests()
		{
			var scripts = new List<BuildScript>();

			// Automatic .NET Core test runs can be turned off with the
			// LANDEDEX_BLOCK_DOTNETCORE_TESTS_AUTORUN tweak set to "true".
			if (!_contextService.GetTweakEnvironmentVariable("LANDEDEX_BLOCK_DOTNETCORE_TESTS_AUTORUN", "false").Equals("true", StringComparison.OrdinalIgnoreCase)
				&& Context.VsSolution != null && Context.VsSolution.Projects != null && Context.VsSolution.Projects.Count > 0)
			{
				var testCategories = Context.JobConfiguration.TestCategories.Select(c => c.Value).ToList();
				var excludeTestCategories = "exclude".Equals(Context.JobConfiguration.TestCategoriesMode, StringComparison.OrdinalIgnoreCase);

				// run .NET Core tests
				var testProjects = Context.VsSolution.Projects.Where(p => p.ProjectType == VsProjectType.DotnetCoreTest);
				// Only projects typed as DotnetCoreTest are considered, and the cast below skips
				// any that are not DotnetCoreTestProject instances.
				if (testProjects != null && testProjects.Count() > 0)
				{
					_console.WriteLine("Running .NET Core tests...", ConsoleColor.Cyan, null);
					foreach (var project in testProjects)
					{
						var testProject = project as DotnetCoreTestProject;
						if (testProject == null)
							continue;

						// check if test project enabled for build
						var projectConfig = VsSolutionAnalyzer.GetProjectConfiguration(Context.VsSolution, testProject);
						// A project with no configuration entry still runs, just without a
						// --configuration switch; only an explicit IncludeInBuild of false skips
						// it.
						if (projectConfig != null && !projectConfig.IncludeInBuild)
							continue;

						RunDotnetCoreTest(scripts, testProject, projectConfig, testCategories, excludeTestCategories);
					}
				}
			}
			// This runs even when the tweak or a missing solution left the list empty.
			await _shell.Run(scripts, null, false, false);
		}

		private void RunDotnetCoreTest(IList<BuildScript> scripts, DotnetCoreTestProject dotnetCoreTestProject, VsProjectConfiguration projectConfig, IList<string> categories, bool excludeCategories)
		{
			// Builds one command, which uses existing outputs through --no-build. For example,
			// project "t\A.csproj" with configuration Release, runner DotnetCore and included
			// categories Fast and Slow gives: dotnet test "t\A.csproj" --configuration Release
			// --no-build --filter "TestCategory=Fast|TestCategory=Slow".
			var byProject = "dotnet test \"{0}\"";
			var byConfig = " --configuration {0}";

			var commandLine = new StringBuilder();
			commandLine.AppendFormat(byProject, dotnetCoreTestProject.Path);

			if (projectConfig != null)
			{
				commandLine.AppendFormat(byConfig, projectConfig.Configuration);
			}

			commandLine.Append(" --no-build");

			if (dotnetCoreTestProject.TestRunner == DotnetCoreTestRunner.DotnetCore || dotnetCoreTestProject.TestRunner == DotnetCoreTestRunner.Dotnet)
			{
				// The Landedex adapter and logger switches are added only for DotnetCore and
				// Dotnet runners whose TestLogger is exactly "Landedex.TestLogger".
				if (!string.IsNullOrEmpty(dotnetCoreTestProject.TestLogger) && dotnetCoreTestProject.TestLogger.Equals("Landedex.TestLogger"))
				{
					commandLine.Append(" --test-adapter-path:. --logger:Landedex");
				}
			}

			// Xunit projects get no category filter. DotnetCollectCoverage filters by Category and
			// the two dotnet runners filter by TestCategory. Any other runner leaves the name
			// empty, so no filter is added.
			if (categories.Count > 0 && dotnetCoreTestProject.TestRunner != DotnetCoreTestRunner.Xunit)
			{
				string categorySwitchName = "";
				switch (dotnetCoreTestProject.TestRunner)
				{
					case DotnetCoreTestRunner.DotnetCore:
						categorySwitchName = "TestCategory";
						break;
					case DotnetCoreTestRunner.DotnetCollectCoverage:
						categorySwitchName = "Category";
						break;
					case DotnetCoreTestRunner.Dotnet:
						categorySwitchName = "TestCategory";
						break;
					case DotnetCoreTestRunner.Xunit:
						break;
				}

				if (!string.IsNullOrEmpty(categorySwitchName))
				{
					// Exclusion joins negated terms with "&", so a test must avoid every category,
					// e.g. TestCategory!=Slow&TestCategory!=Ui. Inclusion joins with "|", so any
					// one listed category is enough.
					if (excludeCategories)
					{
						commandLine.AppendFormat(" --filter \"{0}\"", string.Join("&", categories.Select(c => $"{categorySwitchName}!={c}")));
					}
					else
					{
						commandLine.AppendFormat(" --filter \"{0}\"", string.Join("|", categories.Select(c => $"{categorySwitchName}={c}")));
					}
				}
			}
			// The platform "Any CPU" is passed to MSBuild as AnyCPU, without the space; other
			// platforms add no property.
			if ("Any CPU".Equals(Context.Platform, StringComparison.OrdinalIgnoreCase))
			{
				commandLine.Append(" /property:Platform=AnyCPU");
			}
			scripts.Add(new BuildScript() { Script = commandLine.ToString() });
		}
	}
}
