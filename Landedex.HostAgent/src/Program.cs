/*
 * Builds and runs the host agent as a web host that can also run as a Windows service.
 * Configuration is layered from JSON files, the Windows registry, environment variables and the
 * command line. Later sources override earlier ones, so command-line arguments win. The management
 * API port is resolved before the host is built, so its URL can be published to an environment
 * variable and passed to Kestrel.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Landedex.Configuration;
using Landedex.Utilities;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Landedex.HostAgent
{
    class Program
    {
        static async Task Main(string[] args)
        {
            // Sends Trace output to the console alongside the logging providers.
            Trace.Listeners.Add(new ConsoleTraceListener());

            var host = CreateWebHostBuilder(args)
                .UseContentRoot(EnvironmentUtility.GetApplicationDirectory())
                .Build();

            await host.RunAsync();
        }

        public static IHostBuilder CreateWebHostBuilder(string[] args)
        {
            // May be null; it selects which environment-specific JSON settings are layered in.
            string appEnvironment = Environment.GetEnvironmentVariable("LANDEDEX_ENVIRONMENT");

            var configurationBuilder = new ConfigurationBuilder();
            
            configurationBuilder.ConfigureJsonSettings(appEnvironment, "HostAgent", "host-agent");

            // The registry source exists only on Windows, so other platforms skip it.
            if (RuntimeInfo.IsWindows)
            {
                configurationBuilder.AddRegistry(@"SOFTWARE\LandeDex\HostAgent", "LandeDex.", true);
            }

            configurationBuilder
                .AddEnvironmentVariables()
                .AddCommandLine(args);

            var config = configurationBuilder.Build();

            // A missing port setting reads as 0, and a free port is picked for it then.
            int tcpPort = GetManagementTcpPort(config);
            string apiUrl = $"http://localhost:{tcpPort}/";
            // Set on this process, so processes it starts inherit the API URL.
            Environment.SetEnvironmentVariable("LANDEDEX_AGENT_API_URL", apiUrl);
            Console.WriteLine("API server URL: " + apiUrl);

            // The Autofac factory is what makes the runtime call Startup.ConfigureContainer.
            return new HostBuilder()
                .UseWindowsService()
                .UseServiceProviderFactory(new AutofacServiceProviderFactory())
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder
                        .UseConfiguration(config)
                        .UseKestrel()
                        .UseUrls(apiUrl)
                        .ConfigureServices(services => services.AddAutofac())
                        .UseStartup<Startup>()
                        .ConfigureLogging((context, logging) => logging.AddConsole())
                        .UseStartup<Startup>()
                        .UseShutdownTimeout(TimeSpan.FromSeconds(10));
                });
        }
        
        static int GetManagementTcpPort(IConfiguration config)
        {
            // GetValue<int> returns 0 when the key is absent; an environment variable named
            // LandeDex__ManagementApiPort also maps to this key.
            int port = config.GetValue<int>("LandeDex:ManagementApiPort");
            if (port == 0)
            {
                // Kestrel binds no dynamic port on localhost, and the children need the number.
                port = EnvironmentUtility.GetFreeTcpPort();
            }
            return port;
        }
    }
}
