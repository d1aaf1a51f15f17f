/*
 * Lets a build script ask the server to start a deployment to a named environment for the current
 * job. The request's deployment settings are passed through the SignalR client unchanged.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Landedex.BuildAgent.Api;
using Landedex.BuildAgent.Models;
using Microsoft.AspNetCore.Mvc;

namespace Landedex.BuildAgent.Service.Controllers
{
    public class EnvironmentDeployments : Controller
    {
        private IBuildContextService _contextService;
        private readonly Lazy<ISignalrClient> _signalrClient;

        private ISignalrClient SignalrClient
        {
            get { return _signalrClient.Value; }
        }

        public EnvironmentDeployments(IBuildContextService contextService, ISignalrClientFactory signalrClientFactory)
        {
            _contextService = contextService;
            _signalrClient = new Lazy<ISignalrClient>(() => signalrClientFactory.GetClient());
        }

        [HttpPost]
        [Route("api/environment-deployments")]
        public Task<bool> StartEnvironmentDeployment([FromBody]StartEnvironmentDeploymentRequest request)
        {
            Trace.TraceInformation("EnvironmentDeployments.StartEnvironmentDeployment: {0}", request.EnvironmentName);

            var context = _contextService.GetBuildContext();
            // The client's task is returned without awaiting, so the bool it yields becomes the
            // action's result and any fault surfaces when the framework awaits it.
            return SignalrClient.StartEnvironmentDeployment(context.JobId, request.EnvironmentName, request.DeploymentSettings);
        }
    }
}
