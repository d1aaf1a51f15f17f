/*
 * Chooses and caches one hub client for the agent. On the first call it asks the LandeDex server
 * for its version over HTTP, then resolves the .NET Core client from the Autofac scope when the
 * major version is 7, or the Netfx client otherwise. Later calls return the cached client with no
 * further request.
 */
using Landedex.Services;
using Autofac;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Landedex.HostAgent.Services {
    public class HostAgentHubClientFactory : IHostAgentHubClientFactory {
        private IHostAgentHubClient _client;
        private readonly ILogger<HostAgentHubClientFactory> _logger;
        private IAppData _appData;
        private IApplicationSettings _appSettings;
        private ILifetimeScope _parentScope;

        public HostAgentHubClientFactory(
            Microsoft.Extensions.Logging.ILogger<HostAgentHubClientFactory> logger,
            IAppData appData,
            IApplicationSettings appSettings,
            ILifetimeScope parentScope
            ) {
            _logger = logger;
            _appData = appData;
            _appSettings = appSettings;
            _parentScope = parentScope;
        }

        public async Task<IHostAgentHubClient> GetClient() {
            if (_client == null) {
                _logger.LogInformation("Trying to fetch LandeDex version");
                // A missing URL throws before anything is cached, so a later call starts over.
                string connectionUrl = AppSettings.LandeDexUrl ?? throw new ArgumentNullException(nameof(AppSettings.LandeDexUrl), "LandeDexUrl is not configured.");

                // Netfx is the default: a failed request, an unparseable body, or another major
                // version keeps it. For example, "7.2.1" gives Core, while "6.5" gives Netfx.
                bool netfxClient = true;
                try {
                    // A new HttpClient is created for each version request and disposed after it.
                    // That is at most one per cached result, except when concurrent first calls
                    // race.
                    using var client = new HttpClient();
                    var version = await client.GetStringAsync(connectionUrl.TrimEnd('/') + "/api/version");

                    if (Version.TryParse(version, out var landeDexVersion) && landeDexVersion.Major == 7) {
                        netfxClient = false;
                        _logger.LogInformation("Going to use .NET Core hub client.");
                    }
                }
                catch (Exception e) {
                    // The error is logged and swallowed, so the caller still gets a Netfx client.
                    _logger.LogWarning("Error fetching LandeDex version via /api/version endpoint: {0}", e.Message);
                }

                _client = netfxClient ? _parentScope.Resolve<HostAgentHubClientNetfx>() : _parentScope.Resolve<HostAgentHubClientCore>();
            }

            return _client;
        }
    }
}
