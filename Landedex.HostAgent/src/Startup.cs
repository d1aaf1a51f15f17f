/*
 * Configures the web side of the agent. ConfigureServices adds MVC and the agent's hosted
 * background service. ConfigureContainer adds the Autofac modules. Configure builds the request
 * pipeline.
 */
using System;
using Landedex.Configuration;
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Landedex.HostAgent
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllersWithViews();
            // AgentHostedService is started and stopped with the host's lifetime.
            services.AddHostedService<AgentHostedService>();
        }
        
        public void ConfigureContainer(ContainerBuilder builder)
        {
            // Modules load in this order, so for services registered by both, the HostAgent
            // module's registration becomes the default.
            builder.RegisterModule<Landedex.Configuration.Module>();
            builder.RegisterModule<Landedex.HostAgent.Module>();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostApplicationLifetime appLifetime, IWebHostEnvironment env, ILogger<Startup> logger)
        {
            appLifetime.ApplicationStarted.Register(() => {
                logger.LogInformation("API server started");
            });
            
            // The detailed exception page appears only in the Development environment.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Static files are served before routing, so a matching file ends the request without
            // reaching a controller.
            app.UseStaticFiles();

            app.UseRouting();

            app.UseEndpoints(endpoints =>
            {
                // With these defaults, "/" maps to HomeController.Index and "/Jobs/Show/5" to
                // Jobs.Show with id 5.
                endpoints.MapControllerRoute(
                    name: "default",
                    pattern: "{controller=Home}/{action=Index}/{id?}");
            });
        }
    }
}
