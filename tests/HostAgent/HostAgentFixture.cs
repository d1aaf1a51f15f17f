using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Autofac;
using Landedex.HostAgent.Data;
using Landedex.Tests.Support;
using Landedex.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Landedex.Tests.HostAgent
{
    /// <summary>
    /// The stand-in server and one host agent built by the program's own builder, with its
    /// database in a folder of its own.
    /// </summary>
    public sealed class HostAgentFixture : IAsyncLifetime
    {
        public StandInServer Server { get; private set; }

        public IHost Host { get; private set; }

        public string DataDir { get; } = Directory.CreateTempSubdirectory("host-agent-").FullName;

        public int Port { get; } = EnvironmentUtility.GetFreeTcpPort();

        /// <summary>
        /// A stand-in for the build agent program that prints what it was started with and waits.
        /// </summary>
        public string AgentScript { get; private set; }

        /// <summary>
        /// Where the command-line stand-ins of stubs/ (installed by stubs/install.sh) keep their
        /// containers and VMs for these tests.
        /// </summary>
        public string StubsState { get; private set; }

        public async Task InitializeAsync()
        {
            Server = new StandInServer();
            StubsState = Path.Combine(DataDir, "stubs");
            Environment.SetEnvironmentVariable("LANDEDEX_STUBS_STATE", StubsState);
            AgentScript = Path.Combine(DataDir, "agent.sh");
            File.WriteAllText(AgentScript, "#!/bin/sh\necho \"mode=$LANDEDEX_BUILD_AGENT_MODE url=$LANDEDEX_URL worker=$LANDEDEX_WORKER_ID\"\nsleep 30\n");
            File.SetUnixFileMode(AgentScript, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            await StartHostAgent();
            await StandInServer.Eventually(async () => (await Server.HostAgents()).Value<int>("connected") == 1, what: "host agent connection");
        }

        private Task StartHostAgent()
        {
            Host = Landedex.HostAgent.Program.CreateWebHostBuilder(new[]
            {
                "--LandeDex:LandeDexUrl=" + Server.Url,
                "--LandeDex:DataDir=" + DataDir,
                "--LandeDex:ManagementApiPort=" + Port,
                "--LandeDex:DefaultJobStartTimeout=30",
                "--LandeDex:SimulationMode=true"
            }).ConfigureLogging(logging => logging.AddProvider(new ErrorLog(Errors))).Build();
            return Host.StartAsync();
        }

        /// <summary>
        /// The errors the host agent logged.
        /// </summary>
        public ConcurrentQueue<string> Errors { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// Deletes every cloud, stops the host agent once their workers are gone, runs whileStopped
        /// and starts a new host agent on the same database.
        /// </summary>
        public async Task RestartHostAgent(Action whileStopped)
        {
            foreach (var cloudId in Server.State.Clouds.Keys)
            {
                await Server.Send(HttpMethod.Delete, "/api/clouds/" + cloudId);
            }
            // A cloud's deletion waits up to two minutes for its workers' rows.
            await StandInServer.Eventually(() =>
            {
                using var db = new HostAgentContext();
                return Task.FromResult(!db.Workers.Any() && !db.Clouds.Any());
            }, 150, "clouds deleted");
            await Host.StopAsync();
            Host.Dispose();
            whileStopped();
            Errors.Clear();
            await StartHostAgent();
        }

        /// <summary>
        /// Stops the server and starts a new one, with no clouds or jobs, at the same address.
        /// </summary>
        public async Task RestartServer(TimeSpan downtime)
        {
            var url = Server.Url;
            await Server.DisposeAsync();
            await Task.Delay(downtime);
            Server = new StandInServer(url);
        }

        public T Resolve<T>() => Host.Services.GetRequiredService<ILifetimeScope>().Resolve<T>();

        public async Task DisposeAsync()
        {
            await Host.StopAsync();
            Host.Dispose();
            await Server.DisposeAsync();
        }
    }

    public sealed class ErrorLog : ILoggerProvider, ILogger
    {
        private readonly ConcurrentQueue<string> _errors;

        public ErrorLog(ConcurrentQueue<string> errors) => _errors = errors;

        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (IsEnabled(logLevel)) _errors.Enqueue(formatter(state, exception));
        }

        public void Dispose()
        {
        }
    }

    [CollectionDefinition("host agent")]
    public class HostAgentCollection : ICollectionFixture<HostAgentFixture>
    {
    }
}
