/*
 * Runs one build job from start to finish and reports its outcome. RunAsync reads the shared
 * BuildContext, announces the job over SignalR unless the agent runs in LandedexInDocker mode,
 * prepares the machine, and then calls the injected services in a fixed order: hotfix, init, NuGet
 * sources, hosts file, clone, cache restore, stack, install, services, version patching, build,
 * tests, packaging and deployment. Any exception stops that chain, and the catch blocks reduce it
 * to failed and exited flags that decide which finalizer scripts run. Afterwards Docker-mode or
 * image-baking runs clean up the build folder, the console and test queues are drained, and the
 * job is completed over SignalR. When LANDEDEX_BUILD_AGENT_GET_SOURCES_ONLY is "true", only the
 * repository is cloned and the process exits.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

using Landedex.BuildAgent.Models;
using Landedex.BuildAgent.Shells;

namespace Landedex.BuildAgent.Service
{
    public class BuildRunner : IBuildRunner
    {
        private IAgentSettings _agentSettings;
        /// <summary>
        /// The factory is not called until the client is first used: at RunJob outside
        /// LandedexInDocker mode, otherwise at the completion call at the end.
        /// </summary>
        private readonly Lazy<ISignalrClient> _signalrClient;
        private IBuildContextService _contextService;
        private IRemoteConsole _remoteConsole;
        private IRemoteTests _remoteTests;
        private IMetadataService _metadataService;
        private IShellService _shell;
        private IBuildEnvironmentService _buildEnvironmentService;
        private IRepositoryCloningService _cloningService;
        private IBuildState _buildState;
        private IBuildService _buildService;
        private ITestService _testService;
        private INuGetService _nuget;
        private IVersioningService _versioning;
        private IArtifactService _artifactService;
        private IDeploymentService _deployment;
        private ICacheService _cacheService;
        private IStackService _stackService;

        private ISignalrClient SignalrClient
        {
            get { return _signalrClient.Value; }
        }

        private const int DEFAULT_TTY_WIDTH = 250;
        private const int DEFAULT_TTY_HEIGHT = 50;

        public BuildRunner(
            IAgentSettings agentSettings,
            ISignalrClientFactory signalrClientFactory,
            IBuildContextService contextService,
            IRemoteConsole remoteConsole,
            IRemoteTests remoteTests,
            IMetadataService metadataService,
            IShellService shell,
            IBuildEnvironmentService buildEnvironmentService,
            IRepositoryCloningService cloningService,
            IBuildState buildState,
            IBuildService buildService,
            ITestService testService,
            INuGetService nuget,
            IVersioningService versioning,            
            IArtifactService artifactService,
            IDeploymentService deployment,
            ICacheService cacheService,
            IStackService stackService)
        {
            _agentSettings = agentSettings;
            _contextService = contextService;
            _signalrClient = new Lazy<ISignalrClient>(() => signalrClientFactory.GetClient());
            _remoteConsole = remoteConsole;
            _remoteTests = remoteTests;
            _metadataService = metadataService;
            _shell = shell;
            _buildEnvironmentService = buildEnvironmentService;
            _cloningService = cloningService;
            _buildState = buildState;
            _buildService = buildService;
            _testService = testService;
            _nuget = nuget;
            _versioning = versioning;
            _artifactService = artifactService;
            _deployment = deployment;
            _cacheService = cacheService;
            _stackService = stackService;
        }

        public async Task<int> RunAsync()
        {
            Console.WriteLine("Starting Build Runner...");

            var context = _contextService.GetBuildContext();

            // In LandedexInDocker mode the job is not announced through SignalR here.
            if (_agentSettings.GetSettings().Mode != BuildAgentMode.LandedexInDocker)
            {
                await SignalrClient.RunJob(context.JobId);
            }

            // buildFailed alone picks the reported status. buildExited starts true, so a failure
            // before the hotfix step skips all finalizer scripts and the completed/failed console
            // line.
            var buildFailed = false;
            var buildExited = true;
            // exitCode changes only on the sources-only path, so the full build path returns 0
            // even when the build fails; failure is reported through the SignalR status instead.
            int exitCode = 0;

            try
            {
                await _buildEnvironmentService.ChangeHostname();

                var workerMetadata = await _metadataService.GetWorkerMetadata();
                context.LandedexUrl = workerMetadata.LandedexUrl;
                context.WorkerId = workerMetadata.WorkerId;

                _buildEnvironmentService.UpdateEnvironmentPath();
                _buildEnvironmentService.SetStandardEnvironmentVariables();
                _buildEnvironmentService.SetUserEnvironmentVariables();

                // The comparison is exact and case-sensitive: "True" or "1" leaves full-build mode
                // on, and an unset variable compares as not equal.
                bool dockerSourcesOnly = "true".Equals(Environment.GetEnvironmentVariable("LANDEDEX_BUILD_AGENT_GET_SOURCES_ONLY"));

                if (!dockerSourcesOnly)
                {
                    if (_agentSettings.GetSettings().Mode == BuildAgentMode.LandedexInDocker)
                    {
                        _remoteConsole.WriteLine("\rJob started", ConsoleColor.Cyan);
                    }
                    else
                    {
                        _remoteConsole.WriteLine("Build started", ConsoleColor.Cyan);
                    }

                    // Runs only in full-build mode; the sources-only path skips the start message
                    // and the password reset.
                    await _buildEnvironmentService.ResetCurrentUserPassword();
                }

                await _buildEnvironmentService.CreateBuildFolder(_agentSettings.GetSettings());

                // Points the context's current directory at the build folder before any clone or
                // script step runs.
                context.CurrentDirectory = context.BuildFolder;

                if (dockerSourcesOnly)
                {
                    try
                    {
                        await _cloningService.CloneRepository(_agentSettings.GetSettings());
                    }
                    catch (ShellExitException ex)
                    {
                        Console.WriteLine(ex);
                        
                        // A ShellExitException with code 0 is a normal exit, so its message is
                        // shown only for a nonzero code; either way the code becomes the process
                        // exit code.
                        if (ex.ExitCode != 0)
                        {
                            _remoteConsole.WriteLine(ex.Message, ConsoleColor.Red);
                        }
                        exitCode = ex.ExitCode;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        
                        _remoteConsole.WriteLine(ex.Message, ConsoleColor.Red);
                        exitCode = 1;
                    }
                    finally
                    {
                        // Task.WaitAll blocks until both queues report drained, and the shell is
                        // stopped, before Environment.Exit ends the process.
                        Task.WaitAll(
                            _remoteConsole.QueueDrained(),
                            _remoteTests.QueueDrained()
                        );

                        _shell.Stop();
                    }

                    // stop execution
                    Environment.Exit(exitCode);
                    return exitCode;
                }

                // run hotfixes
                try
                {
                    // Any exception from the hotfix scripts is swallowed and the build goes on, as
                    // the existing comment notes.
                    await _shell.Run(context.JobConfiguration.HotFixScripts, null, true, true);
                }
                catch
                {
                    // if error maybe hot fixes already applied
                }

                // From here on a failure counts as a build failure, so the on_failure and
                // on_finish scripts and the "Build failed" line run for it.
                buildExited = false;

                await _shell.Run(context.JobConfiguration.InitScripts, "init");
                _nuget.ConfigureNuGetSources();

                await _buildEnvironmentService.UpdateHostsFile();

                // hosts file modified here!
                await _cloningService.CloneRepository(_agentSettings.GetSettings());

                await _cacheService.RestoreCache();

                await _stackService.ConfigureStack();

                await _shell.Run(context.JobConfiguration.InstallScripts, "install");

                await _stackService.StartServices();

                // Version patching comes after the install scripts and before RunBuild, so the
                // patched numbers are in the sources when they are compiled.
                _versioning.PatchAssemblyInfo();
                _versioning.PatchDotnetCsproj();

                try
                {
                    await _buildService.RunBuild();
                }
                catch (VsSolutionAnalyzerException ex)
                {
                    // A solution analyzer error prints only a yellow warning; buildFailed is not
                    // set and tests, packaging and deployment still run.
                    _remoteConsole.WriteLine(ex.Message, ConsoleColor.Yellow);
                }

                await _testService.RunTests();

                await _artifactService.Package();

                await _deployment.RunDeployment();
            }
            catch (ExecuteCommandException ex)
            {
                Console.WriteLine(ex);
                Trace.TraceError("Error executing command during the build: {0}", ex.ToString());
                
                // Exit code 253 is treated as a forced termination: buildFailed stays false, so
                // the job is later completed with status "success".
                if (ex.ExitCode == 253)
                {
                    _remoteConsole.WriteLine("Build has been forcibly terminated", ConsoleColor.Yellow);
                }
                else
                {
                    buildFailed = true;
                    _remoteConsole.WriteLine(ex.Message, ConsoleColor.Red);
                }
            }
            catch (ShellExitException ex)
            {
                Console.WriteLine(ex);
                // A script exit with code 0 counts as success and nonzero as failure. Setting
                // buildExited skips every finalizer script, so an exit 0 reports "success" without
                // running on_success or saving the cache.
                buildFailed = (ex.ExitCode != 0);
                buildExited = true;
                
                _remoteConsole.WriteLine(ex.Message, buildFailed ? ConsoleColor.Red : ConsoleColor.Green);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Trace.TraceError("Unexpected error during the build: {0}", ex.ToString());

                // Any other exception fails the build, and the remote console gets the full
                // ToString text, stack trace included.
                buildFailed = true;

                _remoteConsole.WriteLine(ex.ToString(), ConsoleColor.Red);
            }

            string bakeImageName = null;

            // Finalizers run only when the build got past the hotfix step and did not end through
            // a ShellExitException.
            if (!buildExited)
            {
                if (buildFailed)
                {
                    try
                    {
                        await _shell.Run(context.JobConfiguration.OnBuildErrorScripts, "on_failure");

                        // The cache is saved after a failure only when the tweak variable equals
                        // "true" in any case; unset or empty falls back to "false".
                        if (_contextService.GetTweakEnvironmentVariable("LANDEDEX_SAVE_CACHE_ON_ERROR", "false").Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            await _cacheService.SaveCache();
                        }

                        // on_finish shares the try block with on_failure, so an exception in
                        // on_failure or in SaveCache skips on_finish.
                        await _shell.Run(context.JobConfiguration.OnBuildFinishScripts, "on_finish");

                    }
                    catch (ShellExitException ex)
                    {
                        // Errors here are only reported; the build has already failed, so the
                        // flags stay as they are.
                        Console.WriteLine(ex);
                        if (ex.ExitCode != 0)
                        {
                            _remoteConsole.WriteLine(ex.Message, ConsoleColor.Red);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        Trace.TraceError("Error running failure finalizers: {0}", ex);

                        _remoteConsole.WriteLine(ex.Message, ConsoleColor.Red);
                    }
                }
                else
                {
                    // run success scripts
                    try
                    {
                        await _shell.Run(context.JobConfiguration.OnBuildSuccessScripts, "on_success");

                        // save build cache
                        await _cacheService.SaveCache();

                        await _shell.Run(context.JobConfiguration.OnBuildFinishScripts, "on_finish");

                        // bake image if needed
                        bakeImageName = context.EnvironmentVariables.ContainsKey("LANDEDEX_BAKE_IMAGE")
                            ? context.EnvironmentVariables["LANDEDEX_BAKE_IMAGE"]
                            : Environment.GetEnvironmentVariable("LANDEDEX_BAKE_IMAGE");
                        
                        if (!string.IsNullOrEmpty(bakeImageName))
                        {
                            Trace.TraceInformation("Bake image: {0}", bakeImageName);
                            await _shell.Run(context.JobConfiguration.OnImageBakeScripts, "on_image_bake");
                        }

                    }
                    catch (ShellExitException ex)
                    {
                        Console.WriteLine(ex);
                        // A nonzero exit from a success finalizer turns the build into a failure,
                        // while exit 0 keeps it successful. bakeImageName may already be set here,
                        // so a failing bake script still leads to folder deletion and a snapshot
                        // completion with status "failed".
                        buildFailed = (ex.ExitCode != 0);
                        buildExited = true;

                        _remoteConsole.WriteLine(ex.Message, buildFailed ? ConsoleColor.Red : ConsoleColor.Green);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        Trace.TraceError("Error running failure finalizers: {0}", ex);
                        // Any other exception from the success finalizers also fails the build;
                        // the steps after the throwing one are skipped.
                        buildFailed = true;

                        _remoteConsole.WriteLine(ex.Message, ConsoleColor.Red);
                    }

                }

                if (!buildFailed)
                {
                    _remoteConsole.WriteLine("Build completed", ConsoleColor.Green);
                }
                else
                {
                    _remoteConsole.WriteLine("Build failed", ConsoleColor.Red);
                }
            }

            var config = _agentSettings.GetSettings();

            // delete build folder
            // agent is run in docker and it have job runner name set - it is single use agent in docker
            // do not delete build folder if explicitly specified
            // delete build folder if user want to create image out of it
            if (config.Mode == BuildAgentMode.Docker || !string.IsNullOrEmpty(bakeImageName))
            {
                // The credential update runs whether or not the build folder is then kept.
                _cloningService.UpdateRepositoryCredentials(config, false);

                if (!config.DoNotDeleteBuildFolderOnFinish)
                {
                    try
                    {
                        // NOTE: Be very sure you're not deleting wrong folder!
                        _buildEnvironmentService.DeleteBuildFolder(!string.IsNullOrEmpty(bakeImageName));
                    }
                    catch (Exception ex)
                    {
                        // A deletion failure is only logged and does not change the build status
                        // or exit code.
                        Trace.TraceError("Error deleting build folder {0}: {1}", context.BuildFolder, ex.Message);
                    }
                }

                // Build state is cleaned up even when DoNotDeleteBuildFolderOnFinish keeps the
                // folder.
                _buildState.Cleanup();
            }

            // Blocks synchronously until both queues report drained and the shell is stopped,
            // before the job completion is sent to SignalR.
            Task.WaitAll(
                _remoteConsole.QueueDrained(),
                _remoteTests.QueueDrained()
            );

            _shell.Stop();

            // Only two statuses are sent; a forced termination or an exit with code 0 both map to
            // "success".
            var status = buildFailed ? "failed" : "success";
            if (!string.IsNullOrEmpty(bakeImageName))
            {
                // With a bake name, completion goes through CompleteJobWithSnapshot and carries
                // the image name, whatever the status.
                await SignalrClient.CompleteJobWithSnapshot(context.JobId, status, bakeImageName);
            }
            else
            {
                await SignalrClient.CompleteJob(context.JobId, status);
            }

            return exitCode;
        }
    }
}
