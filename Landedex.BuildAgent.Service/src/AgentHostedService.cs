/*
 * Runs the agent once as the host's background work, then stops the whole application whether the
 * run succeeded or threw. A failure is logged with its message only and becomes a process exit
 * code of 1, so the host shuts down with a nonzero status instead of the exception escaping.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Landedex.BuildAgent.Service
{
    public class AgentHostedService : BackgroundService
    {
        private ILogger<AgentHostedService> _logger;
        private IHostApplicationLifetime _appLifetime;
        private IAgent _agent;

        public AgentHostedService(
            ILogger<AgentHostedService> logger,
            IHostApplicationLifetime appLifetime,
            IAgent agent)
        {
            _logger = logger;
            _appLifetime = appLifetime;
            _agent = agent;
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Starting agent hosted service");

            try
            {
                await _agent.Run(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error executing agent hosted service: {0}", ex.Message);
                // Set before StopApplication, so the code is in place when the host finishes
                // shutting down.
                Environment.ExitCode = 1;
            }

            _appLifetime.StopApplication();

            _logger.LogInformation("Finished agent hosted service");
        }
    }
}
