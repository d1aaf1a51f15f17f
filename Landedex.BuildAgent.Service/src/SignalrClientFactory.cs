using System;
using System.Net.Http;
using Autofac;
using Microsoft.Extensions.Logging;

namespace Landedex.BuildAgent.Service
{
    /// <summary>
    /// Picks the hub client by the server's version, as the host agent does: a 7.x server gets
    /// the ASP.NET Core SignalR client, any other answer the classic one. Every caller gets the
    /// same client, which holds the one connection.
    /// </summary>
    public class SignalrClientFactory : ISignalrClientFactory
    {
        private readonly IMetadataService _metadataService;
        private readonly ILifetimeScope _scope;
        private readonly ILogger<SignalrClientFactory> _logger;
        private readonly object _lock = new object();
        private ISignalrClient _client;

        public SignalrClientFactory(IMetadataService metadataService, ILifetimeScope scope, ILogger<SignalrClientFactory> logger)
        {
            _metadataService = metadataService;
            _scope = scope;
            _logger = logger;
        }

        public ISignalrClient GetClient()
        {
            lock (_lock)
            {
                if (_client == null)
                {
                    var url = _metadataService.GetWorkerMetadata().GetAwaiter().GetResult().LandedexUrl;
                    var netfxClient = true;
                    try
                    {
                        using var http = new HttpClient();
                        var version = http.GetStringAsync(url.TrimEnd('/') + "/api/version").GetAwaiter().GetResult();
                        if (Version.TryParse(version, out var landeDexVersion) && landeDexVersion.Major == 7)
                        {
                            netfxClient = false;
                            _logger.LogInformation("Going to use .NET Core hub client.");
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning("Error fetching LandeDex version via /api/version endpoint: {0}", e.Message);
                    }

                    _client = netfxClient ? _scope.Resolve<SignalrClientNetFx>() : _scope.Resolve<SignalrClientCore>();
                }
                return _client;
            }
        }
    }
}
