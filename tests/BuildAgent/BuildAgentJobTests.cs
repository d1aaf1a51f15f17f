/*
 * Runs the real build agent program as a child process against a StandInServer, one job per test,
 * and checks what the server records for the finished job: status, console, tests, messages,
 * artifacts and deployments. Before each test, InitializeAsync makes a fresh server and a git
 * repository under a temp folder. RunJob then submits a job for a worker id, runs the agent with
 * that id and a home folder of its own, and reads the job back after the process exits. Distinct
 * worker ids keep the jobs, home folders and project folders apart. Files a test adds to the
 * repository are committed before RunJob.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Tests.Support;
using Landedex.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Landedex.Tests.BuildAgent
{
    /// <summary>
    /// Jobs run by the build agent program against the server stand-in, on a repository the test
    /// makes.
    /// </summary>
    public class BuildAgentJobTests : IAsyncLifetime
    {
        private StandInServer _server;
        /// <summary>
        /// This is set in the field initializer, and xUnit makes a new class instance for each
        /// test, so every test gets its own folder.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("build-agent-").FullName;
        private string _repository;

        /// <summary>
        /// Runs before each test. The repository is made at _folder/repo, and its path is the
        /// repositoryUrl of every job.
        /// </summary>
        public Task InitializeAsync()
        {
            _server = new StandInServer();
            _repository = BuildAgentProcess.CreateRepository(Path.Combine(_folder, "repo"));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only the server is disposed here; the temp folder is left in place.
        /// </summary>
        public async Task DisposeAsync() => await _server.DisposeAsync();

        /// <summary>
        /// Builds one script entry in the {script, language} shape. The language defaults to "sh".
        /// </summary>
        private static object Script(string script, string language = "sh") => new { script, language };

        /// <summary>
        /// The job id is "job-"+workerId and the project slug is "project-"+workerId, so the
        /// agent's checkout ends up in home-&lt;worker&gt;/projects/project-&lt;worker&gt;. Build
        /// version 1.0.7 and build number 7 are what the expectations rely on, such as "hello
        /// 1.0.7" and the file version 1.0.7.7.
        /// </summary>
        private async Task<(JObject Job, int ExitCode, string Output)> RunJob(string workerId, object jobConfiguration, string mode = "Process",
            IDictionary<string, string> environment = null, object extra = null)
        {
            var context = JObject.FromObject(new
            {
                jobId = "job-" + workerId,
                jobName = "Job " + workerId,
                projectSlug = "project-" + workerId,
                buildVersion = "1.0.7",
                buildNumber = 7,
                repositoryScm = "git",
                repositoryUrl = _repository,
                repositoryBranch = "main",
                jobConfiguration
            });
            // Merge lays the top-level properties of extra over the context. It can add keys, such
            // as repositoryTag or nuGetAccountFeedId, or replace defaults: the cache test sets
            // jobName "cached" for both of its runs.
            if (extra != null) context.Merge(JObject.FromObject(extra));
            await _server.SubmitJob(new { workerId, context });
            // The agent's output is kept so failing assertions can show it as their message.
            var (exitCode, output) = await BuildAgentProcess.Run(_server.Url, workerId, Path.Combine(_folder, "home-" + workerId), mode, environment);
            // The job is read only after the process has exited, so it holds the final state the
            // agent reported.
            return (await _server.GetJob("job-" + workerId), exitCode, output);
        }

        /// <summary>
        /// Script mode from end to end. The install script's export and cd carry into the build
        /// scripts, variables are expanded and secrets masked, pwsh keeps state from one script to
        /// the next, and scripts reach the agent's HTTP API through LANDEDEX_API_URL.
        /// </summary>
        [Fact]
        public async Task JobRunsItsScriptsAndTheirApiCallsThroughToSuccess()
        {
            // A shell helper called as "api METHOD PATH BODY". With -f, curl fails on an HTTP
            // error status, so a refused API call fails its script.
            const string api = "api() { curl -sf -X \"$1\" -H 'Content-Type: application/json' \"$LANDEDEX_API_URL/api/$2\" -d \"$3\"; }\n";
            // The first build script runs in "out", the folder the install script entered, and
            // reads ../readme.txt from the checkout root. The deploy script creates art.txt, asks
            // POST artifacts for an upload, pulls uploadUrl out of the JSON reply with sed, PUTs
            // the file there, and then reports a size of 5 through PUT artifacts. "data\n" is 5
            // bytes.
            var (job, exitCode, output) = await RunJob("w1", new
            {
                environmentVariables = new[]
                {
                    new { name = "SECRET", value = new { value = "t0ps3cret", isEncrypted = true } },
                    new { name = "GREETING", value = new { value = "hello $(LANDEDEX_BUILD_VERSION)", isEncrypted = false } }
                },
                buildMode = "script",
                testMode = "script",
                deployMode = "script",
                installScripts = new[] { Script("export FROM_INSTALL=yes; mkdir -p out && cd out") },
                buildScripts = new[]
                {
                    Script("echo \"built in $(basename $PWD) $FROM_INSTALL $GREETING $SECRET\"; cat ../readme.txt; echo"),
                    Script("$answer = 42; Write-Host \"pwsh $env:GREETING\"", "pwsh"),
                    Script("Write-Host \"pwsh answer=$answer cmd=$((Get-Command RunCmd).Name)\"", "pwsh")
                },
                testScripts = new[]
                {
                    Script(api +
                        "api POST tests '{\"testName\":\"t1\",\"outcome\":\"Running\"}'\n" +
                        "api POST tests/batch '[{\"testName\":\"t2\",\"outcome\":\"Passed\"},{\"testName\":\"t3\",\"outcome\":\"Failed\"}]'\n" +
                        "api PUT tests '{\"testName\":\"t1\",\"outcome\":\"Passed\",\"durationMilliseconds\":12}'\n" +
                        "api PUT tests/batch '[{\"testName\":\"t3\",\"outcome\":\"Skipped\"}]'")
                },
                deployScripts = new[]
                {
                    Script(api +
                        "api POST build/messages '{\"message\":\"note\",\"category\":\"Warning\",\"details\":\"d\"}'\n" +
                        "api POST build/compilationmessages '{\"message\":\"CS0001\",\"category\":\"Error\",\"fileName\":\"'$PWD'/a.cs\",\"line\":3}'\n" +
                        "api POST build/variables '{\"name\":\"FROM_API\",\"value\":\"set by api\"}'\n" +
                        "api PUT build '{\"version\":\"2.0.0\",\"message\":\"changed\"}'\n" +
                        "api POST environment-deployments '{\"environmentName\":\"staging\",\"deploymentSettings\":{\"region\":\"x\"}}'\n" +
                        "echo data > art.txt\n" +
                        "url=$(api POST artifacts '{\"path\":\"'$PWD'/art.txt\",\"name\":\"art\"}' | sed -E 's/.*\"uploadUrl\":\"([^\"]*)\".*/\\1/')\n" +
                        "curl -sf -X PUT -T art.txt \"$url\"\n" +
                        "api PUT artifacts '{\"fileName\":\"art.txt\",\"size\":5}'")
                },
                onBuildSuccessScripts = new[] { Script("echo \"after api: $FROM_API $LANDEDEX_BUILD_VERSION\"") }
            });

            // Passing output as the message shows the agent's log if the process exits with a
            // non-zero code.
            Assert.True(exitCode == 0, output);
            var console = job.Value<string>("console");
            Assert.Equal("success", job.Value<string>("status"));
            // GREETING's $(LANDEDEX_BUILD_VERSION) is expanded to 1.0.7, and the encrypted SECRET
            // is printed as [secure] instead of its value.
            Assert.Contains("built in out yes hello 1.0.7 [secure]", console);
            Assert.DoesNotContain("t0ps3cret", console);
            // This text comes from readme.txt as it is on main. The v1 tag holds "first" instead,
            // as the sources-only test checks.
            Assert.Contains("second", console);
            // The two pwsh scripts share one session: $answer, set by the first, is still 42 in
            // the second, and the second also sees a RunCmd command.
            Assert.Contains("pwsh hello 1.0.7", console);
            Assert.Contains("pwsh answer=42 cmd=RunCmd", console);
            // The success script sees FROM_API, added through build/variables, and
            // LANDEDEX_BUILD_VERSION as 2.0.0 after PUT build. So API changes reach the
            // environment of scripts that run later.
            Assert.Contains("after api: set by api 2.0.0", console);
            Assert.Contains("Build completed", console);

            // The PUT calls update existing tests by name. t1 goes from Running to Passed with a
            // duration of 12, and t3 from Failed to Skipped; t2 keeps Passed with no duration.
            // Outcomes come back in lowercase, and the list is sorted so the server's order does
            // not matter.
            Assert.Equal(new[] { "t1:passed:12", "t2:passed:", "t3:skipped:" },
                job["tests"].Select(t => $"{t["name"]}:{t["outcome"]}:{t["duration"]}").OrderBy(t => t));
            Assert.Equal("warning", job["messages"].Single().Value<string>("category"));
            // The absolute path "$PWD/a.cs" is stored relative to the checkout, so from inside
            // "out" it becomes out/a.cs.
            Assert.Equal("out/a.cs", job["compilationMessages"].Single().Value<string>("fileName"));
            Assert.Equal("error", job["compilationMessages"].Single().Value<string>("category"));
            Assert.Equal("2.0.0", job["details"].Single().Value<string>("version"));
            Assert.Equal("x", job["deployments"].Single()["settings"].Value<string>("region"));
            Assert.Equal(5, job["artifacts"].Single().Value<long>("size"));
            // The url the server recorded serves the exact bytes the script PUT to uploadUrl.
            Assert.Equal("data\n", await new System.Net.Http.HttpClient().GetStringAsync(job["artifacts"].Single().Value<string>("url")));
        }

        /// <summary>
        /// Builds a real SDK project in msbuild mode. Compiler warnings become compilation
        /// messages, the console project is published as a zip artifact, and the csproj FileVersion
        /// is patched from the build's version.
        /// </summary>
        [Fact]
        public async Task MsbuildModeBuildsAndPublishesTheProjectWithItsCompilationMessages()
        {
            File.WriteAllText(Path.Combine(_repository, "App.csproj"),
                "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework><AssemblyName>App</AssemblyName><FileVersion>0.0.0.0</FileVersion></PropertyGroup></Project>");
            File.WriteAllText(Path.Combine(_repository, "Program.cs"), "int unused = 0;\nSystem.Console.WriteLine(\"hi\");\n");
            // A solution in a subfolder is not a candidate: only the root's files are.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_repository, "tools")).FullName, "Tools.sln"), "");
            // Commits the new files, so the job's checkout of main includes the project.
            BuildAgentProcess.Commit(_repository);

            // The format "{version}.{build}", with build version 1.0.7 and build number 7, gives
            // 1.0.7.7. The configuration list picks Release.
            var (job, _, output) = await RunJob("w7", new
            {
                buildMode = "msbuild",
                configuration = new[] { new { value = "Release" } },
                packageDotnetConsoleProjects = true,
                patchDotnetCsproj = true,
                dotnetCsprojFile = "App.csproj",
                dotnetCsprojFileVersionFormat = "{version}.{build}"
            });

            Assert.True(job.Value<string>("status") == "success", output + job.Value<string>("console"));
            var message = job["compilationMessages"].Single();
            Assert.Equal(("warning", "CS0219", "Program.cs", 1), (message.Value<string>("category"), message.Value<string>("details"), message.Value<string>("fileName"), message.Value<int>("line")));
            var artifact = job["artifacts"].Single();
            Assert.Equal("App.zip", artifact.Value<string>("fileName"));
            var zip = new System.IO.Compression.ZipArchive(new MemoryStream(await new System.Net.Http.HttpClient().GetByteArrayAsync(artifact.Value<string>("url"))));
            // The dll is extracted to disk because FileVersionInfo reads the version resource from
            // a file path.
            var dll = Path.Combine(_folder, "App.dll");
            System.IO.Compression.ZipFileExtensions.ExtractToFile(zip.Entries.Single(e => e.FullName == "App.dll"), dll);
            Assert.Equal("1.0.7.7", System.Diagnostics.FileVersionInfo.GetVersionInfo(dll).FileVersion);
        }

        /// <summary>
        /// In auto test mode with msbuild mode, the agent runs the MSTest project, and each result
        /// is reported through the Landedex.TestLogger package: name, outcome, framework, standard
        /// output and error message.
        /// </summary>
        [Fact]
        public async Task AutoTestsReportEachResultThroughTheTestLogger()
        {
            // The stand-in logger's package, built with the solution, and the packages restored here.
            var loggerFeed = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(BuildAgentProcess.AgentPath), "..", "..", "..", "..", "stubs", "TestLogger", "bin",
                Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(BuildAgentProcess.AgentPath)))));
            // The machine's package folder, NUGET_PACKAGES or ~/.nuget/packages, is added below as
            // a restore source. The agent itself is given an empty NUGET_PACKAGES under _folder,
            // so this folder is read as a source and not used as the agent's cache.
            var packages = System.Environment.GetEnvironmentVariable("NUGET_PACKAGES") ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".nuget", "packages");
            // RestoreAdditionalProjectSources joins the logger package's build output folder and
            // the local package folder with ";".
            File.WriteAllText(Path.Combine(_repository, "Tests.csproj"), $@"<Project Sdk=""Microsoft.NET.Sdk"">
  <PropertyGroup><TargetFramework>net10.0</TargetFramework><RestoreAdditionalProjectSources>{loggerFeed};{packages}</RestoreAdditionalProjectSources></PropertyGroup>
  <ItemGroup>
    <PackageReference Include=""Microsoft.NET.Test.Sdk"" Version=""18.0.1"" />
    <PackageReference Include=""MSTest.TestAdapter"" Version=""3.11.1"" />
    <PackageReference Include=""MSTest.TestFramework"" Version=""3.11.1"" />
    <PackageReference Include=""Landedex.TestLogger"" Version=""1.0.0"" />
  </ItemGroup>
</Project>");
            // One test passes and writes "out" to the console; the other fails its assertion.
            File.WriteAllText(Path.Combine(_repository, "UnitTests.cs"), @"using Microsoft.VisualStudio.TestTools.UnitTesting;
[TestClass] public class UnitTests
{
    [TestMethod] public void Passes() => System.Console.WriteLine(""out"");
    [TestMethod] public void Fails() => Assert.AreEqual(1, 2);
}");
            BuildAgentProcess.Commit(_repository);

            var (job, _, output) = await RunJob("w13", new { buildMode = "msbuild", testMode = "auto" },
                environment: new Dictionary<string, string> { ["NUGET_PACKAGES"] = Path.Combine(_folder, "packages") });

            // Results are keyed by class and method name, for example UnitTests.Passes.
            var tests = job["tests"].ToDictionary(t => t.Value<string>("name"));
            Assert.True(tests.Count == 2, output + job.Value<string>("console"));
            // Console output from the passing test is captured as stdOut, including the newline
            // from WriteLine.
            Assert.Equal(("passed", "MSTest", "out\n"), (tests["UnitTests.Passes"].Value<string>("outcome"), tests["UnitTests.Passes"].Value<string>("framework"), tests["UnitTests.Passes"].Value<string>("stdOut")));
            Assert.Equal("failed", tests["UnitTests.Fails"].Value<string>("outcome"));
            Assert.Contains("Assert.AreEqual failed", tests["UnitTests.Fails"].Value<string>("errorMessage"));
            // A single failed test is enough to fail the whole job.
            Assert.Equal("failed", job.Value<string>("status"));
        }

        [Fact]
        public async Task JobPushesToTheAccountFeedAndRestoresFromItWithTheWorkersCredentials()
        {
            // Feed.Lib 1.2.3 exists only in the committed .nupkg, so the restore can succeed only
            // after the push has put it in the account feed.
            File.WriteAllText(Path.Combine(_repository, "App.csproj"),
                "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup><ItemGroup><PackageReference Include=\"Feed.Lib\" Version=\"1.2.3\" /></ItemGroup></Project>");
            File.WriteAllBytes(Path.Combine(_repository, "Feed.Lib.1.2.3.nupkg"), Package("Feed.Lib", "1.2.3"));
            BuildAgentProcess.Commit(_repository);

            // configureNuGetAccountSource writes a source named LandedexAccountFeed into the
            // worker's NuGet.Config, using the worker's credentials. The script pushes to it,
            // restores from it, and lists the cached package's version folder. The extra sets both
            // the account and the project feed ids.
            var (job, _, output) = await RunJob("w10", new
            {
                configureNuGetAccountSource = true,
                buildMode = "script",
                buildScripts = new[] { Script("dotnet nuget push Feed.Lib.1.2.3.nupkg -s LandedexAccountFeed && dotnet restore && ls ~/.nuget/packages/feed.lib") }
            }, extra: new { nuGetAccountFeedId = "account", nuGetProjectFeedId = "project" });

            Assert.True(job.Value<string>("status") == "success", output + job.Value<string>("console"));
            // "1.2.3" appears as the folder name printed by ls, which shows the restore really
            // fetched the package.
            Assert.Contains("1.2.3", job.Value<string>("console"));
            // The project feed's option is off.
            Assert.DoesNotContain("LandedexProjectFeed", File.ReadAllText(Path.Combine(_folder, "home-w10", ".nuget", "NuGet", "NuGet.Config")));
        }

        [Fact]
        public async Task StackPutsTheAskedVersionFirstOnPathAndFailsForOneNotInstalled()
        {
            // An installed node 7.1.0 in the version managers' folder (stubs/linux).
            var state = Path.Combine(_folder, "stubs");
            // LANDEDEX_STUBS_STATE points the stubbed version managers at this folder, where node
            // 7.1.0 is the only installed version.
            var bin = Directory.CreateDirectory(Path.Combine(state, "versions", "node", "7.1.0", "bin")).FullName;
            File.WriteAllText(Path.Combine(bin, "node"), "#!/bin/sh\necho v7.1.0\n");
            // 0b111_101_101 is mode rwxr-xr-x, so the script can be run as node.
            File.SetUnixFileMode(Path.Combine(bin, "node"), (UnixFileMode)0b111_101_101);

            // "node 7" resolves to the installed 7.1.0, "jdk 17" to JAVA_HOME_17_X64, and "go 0.1"
            // is not installed. That fails the job before any build script runs. The error script
            // still finds node 7.1.0 first on PATH.
            var (job, _, output) = await RunJob("w11", new
            {
                stacks = new[] { new { value = "node 7, jdk 17, go 0.1" } },
                buildMode = "script",
                buildScripts = new[] { Script("echo never") },
                onBuildErrorScripts = new[] { Script("echo \"after: $(node --version)\"") }
            }, environment: new Dictionary<string, string> { ["LANDEDEX_STUBS_STATE"] = state, ["JAVA_HOME_17_X64"] = "/usr/lib/jvm/java-17" });

            var console = job.Value<string>("console");
            Assert.True(job.Value<string>("status") == "failed", output + console);
            Assert.Contains("gvm: go version '0.1' is not installed", console);
            Assert.Contains("after: v7.1.0", console);
            Assert.DoesNotContain("never", console);
        }

        [Fact]
        public async Task ServiceIsStartedForTheJobsScripts()
        {
            try
            {
                // The "redis" service is started before the build script, whose "redis-cli ping"
                // must get PONG back.
                var (job, _, output) = await RunJob("w12", new { services = new[] { new { value = "redis" } }, buildMode = "script", buildScripts = new[] { Script("redis-cli ping") } });

                Assert.True(job.Value<string>("status") == "success", output + job.Value<string>("console"));
                Assert.Contains("PONG", job.Value<string>("console"));
            }
            finally
            {
                // The service is stopped in finally whether or not the assertions pass, so the
                // next run starts with it stopped.
                System.Diagnostics.Process.Start("service", "redis-server stop").WaitForExit();
            }
        }

        /// <summary>
        /// A NuGet package with a .nuspec and an empty lib folder.
        /// </summary>
        private static byte[] Package(string id, string version)
        {
            var package = new MemoryStream();
            // leaveOpen is true, so disposing the archive writes the zip's central directory but
            // leaves the MemoryStream open for ToArray.
            using (var zip = new System.IO.Compression.ZipArchive(package, System.IO.Compression.ZipArchiveMode.Create, true))
            {
                using (var nuspec = new StreamWriter(zip.CreateEntry(id + ".nuspec").Open()))
                    nuspec.Write($"<package><metadata><id>{id}</id><version>{version}</version><authors>t</authors><description>d</description></metadata></package>");
                // The empty "_._" entry gives the package a lib/netstandard2.0 folder with no
                // assemblies in it.
                zip.CreateEntry("lib/netstandard2.0/_._");
            }
            // This runs after the archive is disposed, so the bytes form a complete zip.
            return package.ToArray();
        }

        [Fact]
        public async Task ProvidersDeployTheArtifactsTheyPickAndFailOnARefusedPush()
        {
            File.WriteAllBytes(Path.Combine(_repository, "Deployed.Lib.2.0.0.nupkg"), Package("Deployed.Lib", "2.0.0"));
            BuildAgentProcess.Commit(_repository);
            // The NuGet feed served by the StandInServer under its own URL. Pushes to it are
            // checked by reading its flat-container index.
            var feed = _server.Url + "/nuget/deployed";

            // A webhook receiver that keeps the body it is sent.
            var hook = $"http://127.0.0.1:{EnvironmentUtility.GetFreeTcpPort()}/";
            // The prefix uses a free local port, so the listener does not clash with other
            // listeners on the machine.
            using var listener = new System.Net.HttpListener { Prefixes = { hook } };
            listener.Start();
            // Completes with the JSON body of the first request only. The response is closed so
            // that the agent's POST gets its reply.
            var received = listener.GetContextAsync().ContinueWith(t =>
            {
                using var reader = new StreamReader(t.Result.Request.InputStream);
                var body = JObject.Parse(reader.ReadToEnd());
                t.Result.Response.Close();
                return body;
            });

            // Builds one provider setting in the shape name / value.value.
            object Setting(string name, string value) => new { name, value = new { value } };
            // The build script registers both files as artifacts through the API. The first NuGet
            // deployment picks the .nupkg with key "w14", and the webhook picks readme.txt. The
            // last NuGet deployment picks no artifact and uses key "wrong", which the feed
            // refuses.
            var (job, _, output) = await RunJob("w14", new
            {
                environmentVariables = new[] { new { name = "SECRET", value = new { value = "t0ps3cret", isEncrypted = true } } },
                buildMode = "script",
                buildScripts = new[] { Script("for f in Deployed.Lib.2.0.0.nupkg readme.txt; do curl -sf -H 'Content-Type: application/json' \"$LANDEDEX_API_URL/api/artifacts\" -d '{\"path\":\"'$PWD/$f'\",\"name\":\"'$f'\"}'; done") },
                deployMode = "providers",
                deployments = new object[]
                {
                    new { provider = "NuGet", providerSettings = new[] { Setting("Server", feed), Setting("apiKey", "w14"), Setting("artifact", "Deployed.Lib.2.0.0.nupkg") } },
                    new { provider = "Webhook", providerSettings = new[] { Setting("url", hook), Setting("artifact", "readme.txt") } },
                    new { provider = "NuGet", providerSettings = new[] { Setting("Server", feed), Setting("apiKey", "wrong") } }
                }
            });

            var console = job.Value<string>("console");
            // The index is read with the same key "w14" that was used to push.
            var pushed = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, feed + "/flat/deployed.lib/index.json");
            pushed.Headers.Add("X-NuGet-ApiKey", "w14");
            Assert.Contains("2.0.0", await (await new System.Net.Http.HttpClient().SendAsync(pushed)).Content.ReadAsStringAsync());
            var body = await received;
            // The webhook body lists only the artifact its settings picked, not every artifact of
            // the job.
            Assert.Equal(new[] { "readme.txt" }, body["artifacts"].Select(a => a.Value<string>("fileName")));
            // The encrypted SECRET is left out of the variables sent to the webhook.
            Assert.Null(body["environmentVariables"]["SECRET"]);
            // The refused push shows up as 401 in the console and fails the job, even though the
            // other two deployments succeeded.
            Assert.Contains("401 (Unauthorized)", console);
            Assert.True(job.Value<string>("status") == "failed", output + console);
        }

        [Fact]
        public async Task AgentThatFailsBeforeItsWebServerIsUpEndsWithExitCodeOne()
        {
            // An empty worker id makes the agent stop with exit code 1 and a message naming
            // LANDEDEX_WORKER_ID. A URL that does not parse does the same with "Invalid URI".
            var (exitCode, output) = await BuildAgentProcess.Run(_server.Url, "", Path.Combine(_folder, "home-none"));

            Assert.Equal(1, exitCode);
            Assert.Contains("LANDEDEX_WORKER_ID are not set", output);

            (exitCode, output) = await BuildAgentProcess.Run("not-a-url", "w-url", Path.Combine(_folder, "home-none"));
            Assert.True(exitCode == 1, output);
            Assert.Contains("Invalid URI", output);
        }

        [Fact]
        public async Task BuildCacheSavedByAJobIsRestoredInTheNextJobOfTheSameName()
        {
            // The cache entry names folder "deps" and, after the arrow, readme.txt and this lock
            // file. Neither file changes between the two runs.
            var lockFile = Path.Combine(_folder, "deps.lock");
            File.WriteAllText(lockFile, "1");
            var configuration = new
            {
                buildMode = "script",
                cacheEntries = new[] { new { value = "deps -> readme.txt; " + lockFile } },
                buildScripts = new[] { Script("cat deps/data.txt 2>/dev/null || (mkdir deps && echo from-first-job > deps/data.txt && echo created)") }
            };
            // Both runs share the job name "cached", which replaces "Job w8" and "Job w9" in
            // RunJob's context.
            var cache = new { jobName = "cached", buildCacheType = "Landedex", buildCacheSize = 10 };

            // Different worker ids give each run its own home folder. So the second run has no
            // local deps folder, and "from-first-job" can reach its console only through a cache
            // restore.
            var (first, _, _) = await RunJob("w8", configuration, extra: cache);
            var (second, _, output) = await RunJob("w9", configuration, extra: cache);

            Assert.Contains("created", first.Value<string>("console"));
            Assert.Contains("Cache 'deps' - Updated", first.Value<string>("console"));
            Assert.True(second.Value<string>("status") == "success", output);
            Assert.Contains("Cache 'deps' - Restored", second.Value<string>("console"));
            Assert.Contains("from-first-job", second.Value<string>("console"));
        }

        [Fact]
        public async Task FailingCommandFailsTheJobAndRunsTheFailureScripts()
        {
            // "false" exits with code 1, so the second build script is skipped. The error script
            // and the finish script still run.
            var (job, _, output) = await RunJob("w2", new
            {
                buildMode = "script",
                buildScripts = new[] { Script("echo before; false"), Script("echo never") },
                onBuildErrorScripts = new[] { Script("echo on failure") },
                onBuildFinishScripts = new[] { Script("echo on finish") }
            });

            var console = job.Value<string>("console");
            Assert.True(job.Value<string>("status") == "failed", output);
            Assert.Contains("Command exited with code 1", console);
            Assert.DoesNotContain("never", console);
            Assert.Contains("on failure", console);
            Assert.Contains("on finish", console);
            Assert.Contains("Build failed", console);
        }

        [Fact]
        public async Task ExitZeroEndsTheBuildAsSuccessWithoutFinalizers()
        {
            // "exit 0" inside a script ends the build as a success at once. Later build scripts
            // and the success scripts do not run.
            var (job, _, _) = await RunJob("w3", new
            {
                buildMode = "script",
                buildScripts = new[] { Script("echo stopping; exit 0"), Script("echo never") },
                onBuildSuccessScripts = new[] { Script("echo never either") }
            });

            Assert.Equal("success", job.Value<string>("status"));
            Assert.DoesNotContain("never", job.Value<string>("console"));
        }

        [Fact]
        public async Task ProvidersModeDeploysToTheEnvironmentOnMatchingBranches()
        {
            // The job is on branch main. The slash-wrapped "/^ma/" matches it as a pattern, so
            // only the "production" deployment runs; "release" matches nothing.
            var (job, _, output) = await RunJob("w6", new
            {
                deployMode = "providers",
                deployments = new object[]
                {
                    new { provider = "Environment", onBranch = new[] { new { value = "/^ma/" } }, providerSettings = new[] { new { name = "environment", value = new { value = "production" } } } },
                    new { provider = "Environment", onBranch = new[] { new { value = "release" } }, providerSettings = new[] { new { name = "environment", value = new { value = "never" } } } }
                }
            });

            Assert.True(job.Value<string>("status") == "success", output);
            Assert.Equal("production", job["deployments"].Single().Value<string>("environmentName"));
        }

        [Fact]
        public async Task SourcesOnlyRunClonesTheTagAndExitsWithoutCompleting()
        {
            // With LANDEDEX_BUILD_AGENT_GET_SOURCES_ONLY set, the agent checks out tag v1 and
            // exits 0 without reporting completion. That is why the job's status stays "running".
            var (job, exitCode, output) = await RunJob("w4", new { }, environment: new Dictionary<string, string> { ["LANDEDEX_BUILD_AGENT_GET_SOURCES_ONLY"] = "true" },
                extra: new { repositoryTag = "v1" });

            Assert.True(exitCode == 0, output);
            Assert.Equal("running", job.Value<string>("status"));
            // "first" is readme.txt as it is at the v1 tag; main's later version holds "second".
            Assert.Equal("first", File.ReadAllText(Path.Combine(_folder, "home-w4", "projects", "project-w4", "readme.txt")));
        }

        [Fact]
        public async Task DockerModeBakesTheImageAndDeletesTheBuildFolder()
        {
            // Setting LANDEDEX_BAKE_IMAGE runs the onImageBakeScripts and records "image-1" as the
            // job's snapshot. In Docker mode the project's build folder is deleted afterwards.
            var (job, _, output) = await RunJob("w5", new
            {
                environmentVariables = new[] { new { name = "LANDEDEX_BAKE_IMAGE", value = new { value = "image-1" } } },
                buildMode = "script",
                buildScripts = new[] { Script("test -f readme.txt") },
                onImageBakeScripts = new[] { Script("echo baking") }
            }, mode: "Docker");

            Assert.True(job.Value<string>("status") == "success", output);
            Assert.Equal("image-1", job.Value<string>("snapshot"));
            Assert.Contains("baking", job.Value<string>("console"));
            Assert.False(Directory.Exists(Path.Combine(_folder, "home-w5", "projects", "project-w5")));
        }
    }
}
