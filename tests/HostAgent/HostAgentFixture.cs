using System;
using System.IO;
using System.Threading.Tasks;
using Autofac;
using Landedex.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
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

        public int Port { get; } = StandInServer.FreePort();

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

            Host = Landedex.HostAgent.Program.CreateWebHostBuilder(new[]
            {
                "--LandeDex:LandeDexUrl=" + Server.Url,
                "--LandeDex:DataDir=" + DataDir,
                "--LandeDex:ManagementApiPort=" + Port,
                "--LandeDex:DefaultJobStartTimeout=30",
                "--LandeDex:SimulationMode=true"
            }).Build();
            await Host.StartAsync();
            await StandInServer.Eventually(async () => (await Server.HostAgents()).Value<int>("connected") == 1, what: "host agent connection");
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

    [CollectionDefinition("host agent")]
    public class HostAgentCollection : ICollectionFixture<HostAgentFixture>
    {
    }
}
