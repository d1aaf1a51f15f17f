using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using NuGet.Common;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using LogLevel = NuGet.Common.LogLevel;

namespace Landedex.Deploy.NuGet
{
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<NuGetDeploymentProvider>().Keyed<IDeploymentProvider>("nuget");
        }
    }

    /// <summary>
    /// Pushes the NuGet package artifacts to a feed: a feed URL or a local folder, with an API
    /// key. Settings: server (nuget.org when none), apiKey, artifact.
    /// </summary>
    public class NuGetDeploymentProvider : IDeploymentProvider
    {
        public async Task Deploy(IDeploymentConsole console, DeploymentContext context, Dictionary<string, string> settings, CancellationToken cancellationToken)
        {
            var server = settings.Optional("server", "https://api.nuget.org/v3/index.json");
            var apiKey = settings.Optional("apiKey");
            var packages = context.SelectArtifacts(settings, ArtifactType.NuGetPackage);
            if (packages.Count == 0)
            {
                console.WriteLine("No NuGet package artifacts to push.");
                return;
            }

            var pushResource = await Repository.Factory.GetCoreV3(server).GetResourceAsync<PackageUpdateResource>(cancellationToken);
            foreach (var package in packages)
            {
                console.WriteLine($"Pushing {package.FileName} to {server}");
                var logger = new ConsoleLogger(console);
                // An http server is allowed, as NuGetService allows the agent's own feeds.
                await pushResource.Push(new List<string> { await package.GetFile(cancellationToken) }, null, 5 * 60, false, _ => apiKey, _ => null, false, false, null, true, logger);
                if (logger.Error != null)
                {
                    throw new InvalidOperationException($"{package.FileName} was not pushed: {logger.Error}");
                }
            }
        }

        /// <summary>
        /// NuGet's messages on the deployment console. NuGet reports some pushes it does not make
        /// only here, so the last error is kept.
        /// </summary>
        private class ConsoleLogger : LoggerBase
        {
            private readonly IDeploymentConsole _console;

            public ConsoleLogger(IDeploymentConsole console) : base(LogLevel.Information)
            {
                _console = console;
            }

            public string Error { get; private set; }

            public override void Log(ILogMessage message)
            {
                _console.WriteLine(message.Message);
                if (message.Level == LogLevel.Error)
                {
                    Error = message.Message;
                }
            }

            public override Task LogAsync(ILogMessage message)
            {
                Log(message);
                return Task.CompletedTask;
            }
        }
    }
}
