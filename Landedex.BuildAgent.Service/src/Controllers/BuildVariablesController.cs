namespace Landedex.BuildAgent.Service.Controllers
{
    using System;
    using System.Diagnostics;
    using Api;
    using Microsoft.AspNetCore.Mvc;

    /// <summary>
    /// Queues environment variables for the build. They are held as pending, not applied here.
    /// </summary>
    public class BuildVariablesController : Controller
    {
        private IBuildContextService _contextService;

        public BuildVariablesController(IBuildContextService contextService)
        {
            _contextService = contextService;
        }

        [HttpPost]
        [Route("api/build/variables")]
        public void SetBuildVariable([FromBody]SetBuildVariableRequest request)
        {
            Trace.TraceInformation("SetBuildVariable API");
            
            if (string.IsNullOrEmpty(request.Name))
                throw new ArgumentNullException("Name");

            // An empty Value is allowed, while null is rejected. Setting the same name again
            // overwrites the earlier value.
            if(request.Value == null)
                throw new ArgumentNullException("Value");

            var context = _contextService.GetBuildContext();

            // Variable names are used exactly as the caller sends them, so this can also overwrite
            // the LANDEDEX_ variables set by BuildController.
            context.PendingEnvironmentVariables[request.Name] = request.Value;
        }
    }
}
