/*
 * Forwards a compiler message from a build script to the server for the current job. Before the
 * SignalR call it rewrites absolute file and project paths to be relative to the build folder and
 * camelizes the category.
 */
namespace Landedex.BuildAgent.Service.Controllers
{
    using System;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using Api;
    using Landedex.Utilities;
    using Microsoft.AspNetCore.Mvc;

    public class BuildCompilationMessagesController : Controller
    {
        private IBuildContextService _contextService;
        /// <summary>
        /// Created lazily from the factory, so GetClient is first called when this action sends its
        /// message.
        /// </summary>
        private readonly Lazy<ISignalrClient> _signalrClient;

        private ISignalrClient SignalrClient
        {
            get { return _signalrClient.Value; }
        }

        public BuildCompilationMessagesController(IBuildContextService contextService, ISignalrClientFactory signalrClientFactory)
        {
            _contextService = contextService;
            _signalrClient = new Lazy<ISignalrClient>(() => signalrClientFactory.GetClient());
        }

        [HttpPost]
        [Route("api/build/compilationmessages")]
        public async Task AddCompilationBuildMessage([FromBody]AddBuildCompilationMessageRequest request)
        {
            Trace.TraceInformation("AddCompilationBuildMessage");

            var context = _contextService.GetBuildContext();

            var relativeFileName = request.FileName;
            // Only absolute paths are rewritten against context.BuildFolder; null and already
            // relative names pass through unchanged.
            if (null != relativeFileName && false == FileSystemUtility.IsRelativePath(relativeFileName))
                relativeFileName = FileSystemUtility.GetRelativePath(context.BuildFolder, relativeFileName);

            var relativeProjectFileName = request.ProjectFileName;
            if (null != relativeProjectFileName && false == FileSystemUtility.IsRelativePath(relativeProjectFileName))
                relativeProjectFileName = FileSystemUtility.GetRelativePath(context.BuildFolder, relativeProjectFileName);
            
            // A null category stays null rather than going through Camelize; message, details,
            // line, column and project name are sent as received.
            await SignalrClient.AddCompilationMessage(
                context.JobId, 
                request.Message, 
                request.Category != null ? StringExtensions.Camelize(request.Category) : null, 
                request.Details, 
                relativeFileName, 
                request.Line, 
                request.Column,
                request.ProjectName,
                relativeProjectFileName);
        }
    }
}
