/*
 * Returns the AssemblyFileVersion of the assembly holding this controller, as a plain string, on
 * GET api/version.
 */
namespace Landedex.BuildAgent.Service.Controllers
{
    using System.Reflection;
    using Api;
    using Microsoft.AspNetCore.Mvc;

    public class VersionController : Controller
    {
        [HttpGet]
        [Route("api/version")]
        public string GetVersion()
        {
            return typeof (VersionController).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version.ToString();
        }
    }
}
