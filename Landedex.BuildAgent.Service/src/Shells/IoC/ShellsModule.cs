namespace Landedex.BuildAgent.Shells.IoC
{
    using Autofac;

    /// <summary>
    /// One session of each shell for the whole job. Each shell is also an IShell, so stopping
    /// the shells reaches the running sessions.
    /// </summary>
    public class ShellsModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<BashShell>().AsSelf().As<IShell>().SingleInstance();
            builder.RegisterType<PowerShellCore>().AsSelf().As<IShell>().SingleInstance();
            builder.RegisterType<WindowsPowerShell>().AsSelf().As<IShell>().SingleInstance();
        }
    }
}
