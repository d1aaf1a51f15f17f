/*
 * Accepts test results from build scripts and hands them to IRemoteTests under the current job id.
 * Single add and update requests are wrapped in one-element arrays. Batch requests are grouped
 * with Split(10), and each group goes out in its own call. The actions are synchronous and await
 * no task.
 */
namespace Landedex.BuildAgent.Service.Controllers
{
    using System;
    using System.Diagnostics;
    using Api;
    using Landedex.Utilities;
    using Microsoft.AspNetCore.Mvc;

    public class TestsController : Controller
    {
        private IBuildContextService _contextService;
        private IRemoteTests _remoteTests;

        public TestsController(IBuildContextService contextService, IRemoteTests remoteTests)
        {
            _contextService = contextService;
            _remoteTests = remoteTests;
        }

        [HttpPost]
        [Route("api/tests")]
        public void AddTest([FromBody]AddTestRequest test)
        {
            Trace.TraceInformation("Start API: POST api/tests");

            var context = _contextService.GetBuildContext();

            // The single request is wrapped in a one-element array because IRemoteTests takes
            // arrays only.
            _remoteTests.AddTests(context.JobId, new[]
            {
                test
            });

            Trace.TraceInformation("Finish API: POST api/tests");
        }

        [HttpPost]
        [Route("api/tests/batch")]
        public void AddTestBatch([FromBody]AddTestRequest[] tests)
        {
            Trace.TraceInformation("Start API: POST api/tests/batch");

            // A null or empty batch sends nothing and skips fetching the build context; only the
            // trace lines are written.
            if (null != tests && tests.Length != 0)
            {
                var context = _contextService.GetBuildContext();

                // Each group from Split(10) becomes a separate AddTests call, in the order Split
                // yields them.
                foreach (var subList in tests.Split(10))
                {
                    _remoteTests.AddTests(context.JobId, subList);
                }
            }

            Trace.TraceInformation("Finish API: POST api/tests/batch");
        }

        [HttpPut]
        [Route("api/tests")]
        public void UpdateTest([FromBody]UpdateTestRequest test)
        {
            Trace.TraceInformation("Start API: PUT api/tests");

            var context = _contextService.GetBuildContext();

            _remoteTests.UpdateTests(context.JobId, new[]
            {
                test
            });

            Trace.TraceInformation("Finish API: PUT api/tests");
        }

        [HttpPut]
        [Route("api/tests/batch")]
        public void UpdateTestBatch([FromBody]UpdateTestRequest[] tests)
        {
            Trace.TraceInformation("Start API: PUT api/tests/batch");

            if (null != tests && tests.Length != 0)
            {
                var context = _contextService.GetBuildContext();

                // Same grouping as AddTestBatch, here applied to updates.
                foreach (var subList in tests.Split(10))
                {
                    _remoteTests.UpdateTests(context.JobId, subList);
                }
            }

            Trace.TraceInformation("Finish API: PUT api/tests/batch");
        }
    }
}
