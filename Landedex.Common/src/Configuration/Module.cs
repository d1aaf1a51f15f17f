namespace Landedex.Configuration
{
    using Autofac;
    using Landedex.Services;

    /// <summary>
    /// Registers the settings over the host's IConfiguration, which holds every source the
    /// program was started with.
    /// </summary>
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ApplicationSettings>().As<IApplicationSettings>().SingleInstance();
        }
    }
}
