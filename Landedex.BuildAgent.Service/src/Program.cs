/*
 * Runs the build agent as a hosted web application. Main builds the host from CreateWebHostBuilder
 * and runs it until shutdown. CreateWebHostBuilder stacks the configuration sources, picks a free
 * local port for the agent's API, and publishes that URL in the process environment before the
 * host exists. It then wires up Autofac, Kestrel on that URL, console logging and Startup.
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

namespace Landedex.BuildAgent.Service
{
    class Program
    {
        /// <summary>
        /// The job's scripts and tools find the agent's local API at this URL.
        /// </summary>
        public const string API_URL_VARIABLE = "LANDEDEX_API_URL";

        static async Task Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());

            var host = CreateWebHostBuilder(args)
                .UseContentRoot(EnvironmentUtility.GetApplicationDirectory())
                .Build();

            // An OperationCanceledException while the exit code is still 0 is not caught, so Main
            // ends with it.
            try
            {
                await host.RunAsync();
            }
            catch (OperationCanceledException) when (Environment.ExitCode != 0)
            {
                // The agent failed and stopped the application while the web server was still
                // starting; its exit code stands.
            }
        }

        public static IHostBuilder CreateWebHostBuilder(string[] args)
        {
            string appEnvironment = Environment.GetEnvironmentVariable("LANDEDEX_ENVIRONMENT");

            var configurationBuilder = new ConfigurationBuilder();

            configurationBuilder.ConfigureJsonSettings(appEnvironment, "BuildAgent", "build-agent");

            if (RuntimeInfo.IsWindows)
            {
                configurationBuilder.AddRegistry(@"SOFTWARE\LandeDex\BuildAgent", "LandeDex.", true);
            }

            // These are added after the JSON and registry sources, so for the same key an
            // environment variable wins over both, and a command-line argument wins over
            // everything.
            configurationBuilder
                .AddEnvironmentVariables()
                .AddCommandLine(args);

            var config = configurationBuilder.Build();

            // Several agents may run on one machine, so each takes a free port of its own.
            string apiUrl = $"http://127.0.0.1:{EnvironmentUtility.GetFreeTcpPort()}";
            // This is set in this process before the host is built, so processes it starts later
            // inherit the same URL.
            Environment.SetEnvironmentVariable(API_URL_VARIABLE, apiUrl);
            Console.WriteLine("API server URL: " + apiUrl);

            // UseWindowsService only takes effect when the Windows service manager starts the
            // process; otherwise the host runs as a console app.
            return new HostBuilder()
                .UseWindowsService()
                .UseServiceProviderFactory(new AutofacServiceProviderFactory())
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // Kestrel listens only on the loopback URL picked above, and the host gives
                    // its services up to 10 seconds to stop.
                    webBuilder
                        .UseConfiguration(config)
                        .UseKestrel()
                        .UseUrls(apiUrl)
                        .ConfigureLogging((context, logging) => logging.AddConfiguration(config.GetSection("Logging")).AddConsole())
                        .UseStartup<Startup>()
                        .UseShutdownTimeout(TimeSpan.FromSeconds(10));
                });
        }
    }
}
