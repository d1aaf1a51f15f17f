using System.Threading;
using System.Threading.Tasks;
using Landedex.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Landedex.HostAgent
{
    /// <summary>
    /// Starts the host agent's work with the web host: settings first, since every AppSettings
    /// getter needs them, then the database, then the clouds and the server connection. Stopping
    /// leaves the workers as they are; their state is in the database and they resume on the next
    /// start.
    /// </summary>
    public class AgentHostedService : IHostedService
    {
        private readonly ILogger<AgentHostedService> _logger;
        private readonly IApplicationSettings _applicationSettings;
        private readonly IAppData _appData;
        private readonly IAppHost _appHost;

        public AgentHostedService(ILogger<AgentHostedService> logger, IApplicationSettings applicationSettings, IAppData appData, IAppHost appHost)
        {
            _logger = logger;
            _applicationSettings = applicationSettings;
            _appData = appData;
            _appHost = appHost;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Starting host agent");
            AppSettings.ApplicationSettings = _applicationSettings;
            _appData.Initialize();
            await _appHost.Start();
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Stopping host agent");
            return _appHost.Stop();
        }
    }
}
