/*
 * Autofac module that wires the agent's services. Shared singletons cover the agent, SignalR
 * clients, build context, console and tests. Keyed registrations pick an implementation by mode or
 * name: metadata readers by BuildAgentMode, with a Windows or non-Windows type chosen at
 * registration time; shell executors by language; stack components and services by name; and the
 * one deployment provider under the key environment. Registrations without SingleInstance use
 * Autofac's default, so each resolve builds a new object.
 */
using Landedex.BuildAgent.Models;
using Landedex.BuildAgent.Shells;
using Landedex.BuildAgent.TestRunners;
using Landedex.Deploy;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service.IoC
{
    using Autofac;

    public class AgentModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Agent>().As<IAgent>().SingleInstance();
            builder.RegisterType<AgentSettings>().As<IAgentSettings>().SingleInstance();

            // Both SignalR clients claim ISignalrClient. When the interface is resolved directly,
            // Autofac gives the later registration, SignalrClientCore. AsSelf lets either client
            // be resolved by its concrete type.
            builder.RegisterType<SignalrClientNetFx>().As<ISignalrClient>().AsSelf().SingleInstance();
            builder.RegisterType<SignalrClientCore>().As<ISignalrClient>().AsSelf().SingleInstance();
            builder.RegisterType<SignalrClientFactory>().As<ISignalrClientFactory>().SingleInstance();
            // One shared BuildContextService instance serves every controller that injects
            // IBuildContextService.
            builder.RegisterType<BuildContextService>().As<IBuildContextService>().SingleInstance();
            builder.RegisterType<BuildRunner>().As<IBuildRunner>().SingleInstance();
            builder.RegisterType<BuildState>().As<IBuildState>().SingleInstance();
            builder.RegisterType<RemoteConsole>().As<IRemoteConsole>().SingleInstance();
            builder.RegisterType<RemoteTests>().As<IRemoteTests>().SingleInstance();

            builder.RegisterType<MetadataService>().As<IMetadataService>().SingleInstance();
            
            // Keyed readers are looked up by BuildAgentMode and are not SingleInstance, so each
            // lookup creates a new reader.
            builder.RegisterType<AmazonEC2MetadataReader>().Keyed<IMetadataReader>(BuildAgentMode.AmazonEC2);
            
            // RuntimeInfo.IsWindows is checked once, when the module loads. HostedAgent and
            // BuildWorkerApi then map to the registry reader on Windows and to the VM settings
            // JSON reader elsewhere.
            if (RuntimeInfo.IsWindows)
            {
                builder.RegisterType<WindowsRegistryMetadataReader>().Keyed<IMetadataReader>(BuildAgentMode.HostedAgent);
                builder.RegisterType<WindowsRegistryMetadataReader>().Keyed<IMetadataReader>(BuildAgentMode.BuildWorkerApi);
            }
            else
            {
                builder.RegisterType<VmSettingsJsonMetadataReader>().Keyed<IMetadataReader>(BuildAgentMode.HostedAgent);
                builder.RegisterType<VmSettingsJsonMetadataReader>().Keyed<IMetadataReader>(BuildAgentMode.BuildWorkerApi);
            }
            
            builder.RegisterType<VMwareMetadataReader>().Keyed<IMetadataReader>(BuildAgentMode.VSphere);
            builder.RegisterType<DockerMetadataReader>().Keyed<IMetadataReader>(BuildAgentMode.Docker);
            builder.RegisterType<GceMetadataReader>().Keyed<IMetadataReader>(BuildAgentMode.GoogleGCE);
            builder.RegisterType<ProcessMetadataReader>().Keyed<IMetadataReader>(BuildAgentMode.Process);
            
            // HyperV likewise gets WindowsHyperVMetadataReader or LinuxHyperVMetadataReader
            // depending on the platform at load time.
            if (RuntimeInfo.IsWindows)
            {
                builder.RegisterType<WindowsHyperVMetadataReader>().Keyed<IMetadataReader>(BuildAgentMode.HyperV);
            }
            else
            {
                builder.RegisterType<LinuxHyperVMetadataReader>().Keyed<IMetadataReader>(BuildAgentMode.HyperV);
            }
            
            builder.RegisterType<ShellContext>().As<IShellContext>().SingleInstance();
            // ShellWriter has no SingleInstance, so each component that takes IShellWriter gets
            // its own.
            builder.RegisterType<ShellWriter>().As<IShellWriter>();
            builder.RegisterType<ShellService>().As<IShellService>().SingleInstance();
            // Executors are keyed by the lowercase strings ps, pwsh, sh and cmd. Autofac matches
            // keys exactly, so an executor must be resolved with exactly one of these strings.
            builder.RegisterType<WindowsPowerShellExecutor>().Keyed<IShellExecutor>("ps".ToLower()).SingleInstance();
            builder.RegisterType<PowerShellCoreExecutor>().Keyed<IShellExecutor>("pwsh".ToLower()).SingleInstance();
            builder.RegisterType<BashExecutor>().Keyed<IShellExecutor>("sh".ToLower()).SingleInstance();
            builder.RegisterType<CmdExecutor>().Keyed<IShellExecutor>("cmd".ToLower()).SingleInstance();

            // From here to the test runners, services without SingleInstance are built anew for
            // each resolve; only ArtifactService and CacheService are shared.
            builder.RegisterType<RepositoryCloningService>().As<IRepositoryCloningService>();
            builder.RegisterType<ArtifactService>().As<IArtifactService>().SingleInstance();
            builder.RegisterType<BuildEnvironmentService>().As<IBuildEnvironmentService>();
            builder.RegisterType<BuildService>().As<IBuildService>();
            builder.RegisterType<DeploymentService>().As<IDeploymentService>();
            builder.RegisterType<NuGetService>().As<INuGetService>();
            builder.RegisterType<VersioningService>().As<IVersioningService>();
            builder.RegisterType<TestService>().As<ITestService>();
            builder.RegisterType<CacheService>().As<ICacheService>().SingleInstance();
            builder.RegisterType<StackService>().As<IStackService>();

            // test runners
            builder.RegisterType<VsTestRunner>().As<ITestRunner>();
            // All six test runners share the ITestRunner service, so resolving
            // IEnumerable<ITestRunner> yields every one. A single ITestRunner resolves to the last
            // registered, MSpecTestRunner.
            builder.RegisterType<NUnit2TestRunner>().As<ITestRunner>();
            builder.RegisterType<NUnit3TestRunner>().As<ITestRunner>();
            builder.RegisterType<XUnitTestRunner>().As<ITestRunner>();
            builder.RegisterType<XUnit20TestRunner>().As<ITestRunner>();
            builder.RegisterType<MSpecTestRunner>().As<ITestRunner>();
            
            // deployment
            builder.RegisterType<DeploymentConsole>().As<IDeploymentConsole>();

            //deployment providers
            builder.RegisterType<EnvironmentDeploymentProvider>().Keyed<IDeploymentProvider>("environment");

            // stack
            builder.RegisterType<GoStack>().Keyed<IStackComponent>("go");
            // Stack components are keyed by lowercase names and created anew for each resolve.
            builder.RegisterType<JdkStack>().Keyed<IStackComponent>("jdk");
            builder.RegisterType<NodeStack>().Keyed<IStackComponent>("node");
            builder.RegisterType<PythonStack>().Keyed<IStackComponent>("python");
            builder.RegisterType<RubyStack>().Keyed<IStackComponent>("ruby");

            // services
            builder.RegisterType<DockerService>().Keyed<IStackComponent>("docker");
            builder.RegisterType<MongoDBService>().Keyed<IStackComponent>("mongodb");
            // One registration under two keys, so mssql and mssql2017 resolve the same component
            // type.
            builder.RegisterType<MsSqlService2017>().Keyed<IStackComponent>("mssql").Keyed<IStackComponent>("mssql2017");
            builder.RegisterType<MySqlService>().Keyed<IStackComponent>("mysql");
            // postgresql and pgsql are likewise two keys for the same component type.
            builder.RegisterType<PostgreSqlService>().Keyed<IStackComponent>("postgresql").Keyed<IStackComponent>("pgsql");
            builder.RegisterType<RabbitMqService>().Keyed<IStackComponent>("rabbitmq");
            builder.RegisterType<RedisService>().Keyed<IStackComponent>("redis");
        }
    }
}
