/*
 * Registers the host agent's services with Autofac. AppHost, AppData and the hub client types are
 * singletons, while WorkerService and the worker clouds get a new instance per resolve.
 */
namespace Landedex.HostAgent
{
    using Autofac;
    using Services;

    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<AppHost>().As<IAppHost>().SingleInstance();
            builder.RegisterType<AppData>().As<IAppData>().SingleInstance();
            builder.RegisterType<WorkerService>().As<IWorkerService>();
            builder.RegisterType<HostAgentHubClientFactory>().As<IHostAgentHubClientFactory>().SingleInstance();
            // Both hub clients are registered as IHostAgentHubClient; Autofac's default for that
            // interface is the last one registered, and AsSelf lets each be resolved by its
            // concrete type.
            builder.RegisterType<HostAgentHubClientNetfx>().As<IHostAgentHubClient>().AsSelf().SingleInstance();
            builder.RegisterType<HostAgentHubClientCore>().As<IHostAgentHubClient>().AsSelf().SingleInstance();
            // Clouds are keyed by a string, so the key chosen at resolve time picks the
            // implementation.
            builder.RegisterType<HyperV.WorkerCloud>()
                .Keyed<IWorkerCloud>("HyperV");
            builder.RegisterType<Docker.WorkerCloud>()
                .Keyed<IWorkerCloud>("Docker");
            builder.RegisterType<BuildAgentProcess.WorkerCloud>()
                .Keyed<IWorkerCloud>("Process");
            builder.RegisterType<Parallels.WorkerCloud>()
                .Keyed<IWorkerCloud>("Parallels");
            builder.RegisterType<VMware.WorkerCloud>()
                .Keyed<IWorkerCloud>("VMware");
        }
    }
}
