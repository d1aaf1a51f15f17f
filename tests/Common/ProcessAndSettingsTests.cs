/*
 * Tests running a process, retrying an action and reading layered settings. The settings test
 * writes a JSON file, sets one environment variable and passes one command-line argument. It then
 * resolves IApplicationSettings from an Autofac container built with the configuration module, to
 * check which source wins for each key.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Autofac;
using Landedex.Configuration;
using Landedex.Services;
using Landedex.Utilities;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Landedex.Tests.Common
{
    public class ProcessAndSettingsTests
    {
        [Fact]
        public async Task ProcessGivesExitCodeAndBothOutputs()
        {
            // sh -c runs the quoted script. The exit code and both outputs are read from one
            // result, which is disposed when the test ends.
            using var results = await ProcessEx.RunAsync("sh", "-c \"echo out; echo err >&2; exit 3\"");

            Assert.Equal(3, results.ExitCode);
            Assert.Equal("out", results.StandardOutput.Trim());
            Assert.Equal("err", results.StandardError.Trim());
        }

        [Fact]
        public async Task RetryRethrowsTheLastFailure()
        {
            int calls = 0;
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                ActionHelpers.RetryActionAsync(() => throw new InvalidOperationException("try " + ++calls), 3, 1));

            Assert.Equal("try 3", ex.Message);
        }

        public class SampleSettings
        {
            public string Url { get; set; }
            public int Port { get; set; }
            public string Mode { get; set; } = "Default";
        }

        [Fact]
        public void SettingsComeFromJsonThenEnvironmentThenCommandLine()
        {
            // The file is written next to the application and named settings-test, the name passed
            // to ConfigureJsonSettings below.
            File.WriteAllText(Path.Combine(EnvironmentUtility.GetApplicationDirectory(), "settings-test.json"),
                "{ \"LandeDex\": { \"Url\": \"http://json\", \"Port\": 1, \"Name\": \"json\" } }");
            // A double underscore stands for the section separator in an environment key. The
            // variable is cleared right after Build so it doesn't leak into other tests, and the
            // built configuration must already hold "2".
            Environment.SetEnvironmentVariable("LandeDex__Port", "2");

            var configuration = new ConfigurationBuilder()
                .ConfigureJsonSettings(null, "Test", "settings-test")
                .AddEnvironmentVariables()
                .AddCommandLine(new[] { "--LandeDex:Url=http://cli" })
                .Build();
            Environment.SetEnvironmentVariable("LandeDex__Port", null);

            var builder = new ContainerBuilder();
            builder.RegisterInstance<IConfiguration>(configuration);
            builder.RegisterModule<Landedex.Configuration.Module>();
            var settings = builder.Build().Resolve<IApplicationSettings>();

            // Name exists only in the JSON. Port comes from the environment over the JSON's 1, and
            // Missing yields null rather than an exception.
            Assert.Equal("json", settings.GetSetting("Name"));
            Assert.Equal("2", settings.GetSetting("Port"));
            Assert.Null(settings.GetSetting("Missing"));
            var bound = settings.GetSettings<SampleSettings>();
            Assert.Equal("http://cli", bound.Url);
            Assert.Equal(2, bound.Port);
            // No source sets Mode, so binding keeps the property initializer's "Default".
            Assert.Equal("Default", bound.Mode);
        }
    }
}
