using Landedex.HostAgent.Services;
using Microsoft.AspNetCore.Mvc;

namespace Landedex.HostAgent.Controllers
{
    /// <summary>
    /// The host agent's page: its workers with their clouds, states and jobs.
    /// </summary>
    public class HomeController : Controller
    {
        private readonly IWorkerService _workerService;

        public HomeController(IWorkerService workerService)
        {
            _workerService = workerService;
        }

        public IActionResult Index()
        {
            return View(_workerService.GetWorkers());
        }
    }
}
