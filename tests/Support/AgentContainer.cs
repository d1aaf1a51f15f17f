using System.Collections.Generic;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Landedex.BuildAgent.Service.IoC;
using Landedex.BuildAgent.Shells.IoC;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Landedex.Tests.Support
{
    /// <summary>
    /// The build agent's container, made of its own modules as its Startup loads them, over the
    /// settings given.
    /// </summary>
    public static class AgentContainer
    {
        public static IContainer Build(Dictionary<string, string> settings)
        {
            var builder = new ContainerBuilder();
            builder.Populate(new ServiceCollection().AddLogging());
            builder.RegisterInstance<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
            builder.RegisterModule(new Landedex.Configuration.Module());
            builder.RegisterModule(new AgentModule());
            builder.RegisterModule(new ShellsModule());
            return builder.Build();
        }
    }
}
