/*
 * Configures the agent's local ASP.NET Core host. ConfigureServices adds MVC controllers with
 * Newtonsoft JSON, plus the background AgentHostedService. ConfigureContainer registers Autofac
 * modules for configuration, the agent, the shells and each deployment provider. Configure builds
 * the request pipeline that routes requests to controllers.
 */
using Landedex.Configuration;
using Landedex.Deploy.Aws;
using Landedex.Deploy.Azure;
using Landedex.Deploy.BinTray;
using Landedex.Deploy.Ftp;
using Landedex.Deploy.GitHub;
using Landedex.Deploy.NuGet;
using Landedex.Deploy.Octopus;
using Landedex.Deploy.SqlDatabase;
using Landedex.Deploy.Webhook;
using Landedex.Deploy.WebDeploy;
using Landedex.BuildAgent.Service.IoC;
using Landedex.BuildAgent.Shells.IoC;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Serialization;

namespace Landedex.BuildAgent.Service
{
    public class Startup
    {
        public IConfiguration Configuration { get; }

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllersWithViews(options =>
            {
                options.EnableEndpointRouting = false;
            }).AddNewtonsoftJson(options =>
            {
                // Make all fields as camelCase by default for the API
                options.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            });

            // The hosted service starts and stops along with the web host's lifetime.
            services.AddHostedService<AgentHostedService>();
        }

        public void ConfigureContainer(ContainerBuilder builder)
        {
            // Configuration and core agent modules come first, then one module per deployment
            // provider. In Autofac a later registration of the same service becomes the default,
            // so this order decides which module wins on overlap.
            builder.RegisterModule(new Landedex.Configuration.Module());
            builder.RegisterModule(new AgentModule());
            builder.RegisterModule(new ShellsModule());
            builder.RegisterModule(new Landedex.Deploy.Aws.Module());
            builder.RegisterModule(new Landedex.Deploy.Azure.Module());
            builder.RegisterModule(new Landedex.Deploy.BinTray.Module());
            builder.RegisterModule(new Landedex.Deploy.Ftp.Module());
            builder.RegisterModule(new Landedex.Deploy.GitHub.Module());
            builder.RegisterModule(new Landedex.Deploy.NuGet.Module());
            builder.RegisterModule(new Landedex.Deploy.Octopus.Module());
            builder.RegisterModule(new Landedex.Deploy.SqlDatabase.Module());
            builder.RegisterModule(new Landedex.Deploy.Webhook.Module());
            builder.RegisterModule(new Landedex.Deploy.WebDeploy.Module());
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostApplicationLifetime appLifetime, IWebHostEnvironment env, ILogger<Startup> logger)
        {
            // The callback runs once the host has fully started, so the log line marks when the
            // API can serve requests, not when Configure runs.
            appLifetime.ApplicationStarted.Register(() =>
            {
                logger.LogInformation("API server started");
            });

            if (env.IsDevelopment())
            {
                // Detailed exception pages are shown only in the Development environment.
                app.UseDeveloperExceptionPage();
            }

            // UseRouting is placed before UseEndpoints so that route matching has run when
            // MapControllers dispatches to the controllers.
            app.UseRouting();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
        }
    }
}
