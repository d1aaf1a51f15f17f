/*
 * Takes commit and version details reported by a build script and sends them all to the server for
 * the current job. It then copies the non-empty ones into the build context and its pending
 * environment variables under LANDEDEX_ names. Committer fields go only to the server; version,
 * message, commit id, commit time and author name and email are also kept locally.
 */
namespace Landedex.BuildAgent.Service.Controllers
{
    using System.Diagnostics;
    using System.Threading.Tasks;
    using Api;
    using Microsoft.AspNetCore.Mvc;
    using System;

    public class BuildController : Controller
    {
        private IBuildContextService _contextService;
        private readonly Lazy<ISignalrClient> _signalrClient;

        private ISignalrClient SignalrClient
        {
            get { return _signalrClient.Value; }
        }

        public BuildController(IBuildContextService contextService, ISignalrClientFactory signalrClientFactory)
        {
            _contextService = contextService;
            _signalrClient = new Lazy<ISignalrClient>(() => signalrClientFactory.GetClient());
        }

        [HttpPut]
        [Route("api/build")]
        public async Task UpdateBuildDetails([FromBody]UpdateBuildDetailsRequest request)
        {
            Trace.TraceInformation("UpdateBuildDetails API");
            
            var context = _contextService.GetBuildContext();

            // The server call is awaited first, so if it throws, neither the context nor the
            // pending variables change. The API request is copied field by field into the Models
            // type the SignalR client takes.
            await SignalrClient.UpdateBuildDetails(context.JobId, new BuildAgent.Models.UpdateBuildDetailsRequest
            {
                Version = request.Version,
                Message = request.Message,
                CommitId = request.CommitId,
                Committed = request.Committed,
                CommitterName = request.CommitterName,
                CommitterEmail = request.CommitterEmail,
                CommitterUsername = request.CommitterUsername,
                AuthorName = request.AuthorName,
                AuthorEmail = request.AuthorEmail,
                AuthorUsername = request.AuthorUsername
            });

            // update context/environment
            if (!string.IsNullOrEmpty(request.Version))
            {
                // Null or empty strings are skipped, so a later request cannot clear a value set
                // earlier; it can only replace it.
                context.BuildVersion = request.Version;
                context.PendingEnvironmentVariables["LANDEDEX_BUILD_VERSION"] = request.Version;
            }

            if (!string.IsNullOrEmpty(request.Message))
            {
                context.RepositoryCommitMessage = request.Message;
                context.PendingEnvironmentVariables["LANDEDEX_REPO_COMMIT_MESSAGE"] = request.Message;
            }

            if (!string.IsNullOrEmpty(request.CommitId))
            {
                context.RepositoryCommitId = request.CommitId;
                context.PendingEnvironmentVariables["LANDEDEX_REPO_COMMIT"] = request.CommitId;
            }

            if (request.Committed.HasValue)
            {
                // The commit time is converted to UTC before storing. The variable uses the
                // round-trip "O" format, an ISO 8601 string with seven fractional digits and a Z
                // suffix, because the value is UTC.
                context.RepositoryCommitTimestamp = request.Committed.Value.UtcDateTime;
                context.PendingEnvironmentVariables["LANDEDEX_REPO_COMMIT_TIMESTAMP"] = request.Committed.Value.UtcDateTime.ToString("O");
            }

            if (!string.IsNullOrEmpty(request.AuthorName))
            {
                context.RepositoryCommitAuthorName = request.AuthorName;
                context.PendingEnvironmentVariables["LANDEDEX_REPO_COMMIT_AUTHOR"] = request.AuthorName;
            }

            if (!string.IsNullOrEmpty(request.AuthorEmail))
            {
                context.RepositoryCommitAuthorEmail = request.AuthorEmail;
                context.PendingEnvironmentVariables["LANDEDEX_REPO_COMMIT_AUTHOR_EMAIL"] = request.AuthorEmail;
            }
        }
    }
}
