/*
 * Forwards a message from a build script to the backend for the current job. The job id comes from
 * the build context, and the message is sent through a client that is only created when the first
 * call needs it.
 */
namespace Landedex.BuildAgent.Service.Controllers
{
    using System;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using Api;
    using Landedex.Utilities;
    using Microsoft.AspNetCore.Mvc;

    public class BuildMessagesController : Controller
    {
        private IBuildContextService _contextService;
        private readonly Lazy<ISignalrClient> _signalrClient;

        private ISignalrClient SignalrClient
        {
            get { return _signalrClient.Value; }
        }

        public BuildMessagesController(IBuildContextService contextService, ISignalrClientFactory signalrClientFactory)
        {
            _contextService = contextService;
            // The factory runs only when SignalrClient is first read, so building the controller
            // never requests a client.
            _signalrClient = new Lazy<ISignalrClient>(() => signalrClientFactory.GetClient());
        }

        [HttpPost]
        [Route("api/build/messages")]
        public async Task AddBuildMessage([FromBody]AddBuildMessageRequest request)
        {
            Trace.TraceInformation("AddBuildMessage API");
            
            // The context is fetched on each request, so the message goes to the job the context
            // holds at that moment.
            var context = _contextService.GetBuildContext();

            // The category is camel-cased, and a null category stays null.
            await SignalrClient.AddMessage(context.JobId, request.Message, request.Category != null ? StringExtensions.Camelize(request.Category) : null, request.Details);
        }
    }
}
