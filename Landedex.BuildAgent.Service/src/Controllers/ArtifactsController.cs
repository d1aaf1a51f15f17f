/*
 * Receives artifact notices from build scripts over HTTP and relays them to the server through the
 * SignalR client, using the job id from the current build context. PushArtifact fills in an empty
 * file name and settles the artifact type from the request or the file extension. It then records
 * the artifact in the build context and asks the server for an upload URL, which it returns with
 * the context's storage type. UpdateArtifact only forwards a new size for a file already named.
 */
namespace Landedex.BuildAgent.Service.Controllers
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading.Tasks;
    using Api;
    using Landedex.BuildAgent.Models;
    using Landedex.Deploy;
    using Landedex.Utilities;
    using Microsoft.AspNetCore.Mvc;

    public class ArtifactsController : Controller
    {
        private IBuildContextService _contextService;
        /// <summary>
        /// Wrapped in Lazy so the factory's GetClient runs on first use of SignalrClient, not when
        /// the controller is built.
        /// </summary>
        private readonly Lazy<ISignalrClient> _signalrClient;

        private ISignalrClient SignalrClient
        {
            get { return _signalrClient.Value; }
        }

        public ArtifactsController(IBuildContextService contextService, ISignalrClientFactory signalrClientFactory)
        {
            _contextService = contextService;
            _signalrClient = new Lazy<ISignalrClient>(() => signalrClientFactory.GetClient());
        }

        [HttpPost]
        [Route("api/artifacts")]
        public async Task<AddArtifactResponse> PushArtifact([FromBody]AddArtifactRequest request)
        {
            Trace.TraceInformation("ArtifactsController.PushArtifact: {0}, {1}", request.Path, request.FileName);

            if (string.IsNullOrEmpty(request.Path))
                throw new ArgumentNullException("path");

            // An empty or null file name falls back to the last path segment, so a path of
            // out/app.zip gives app.zip.
            if(string.IsNullOrEmpty(request.FileName))
                request.FileName = Path.GetFileName(request.Path);

            var artifactType = ArtifactType.Auto;
            // Type is parsed ignoring case, so "zip" and "Zip" both give ArtifactType.Zip. A null
            // Type keeps Auto, while a name that does not parse rejects the request with an
            // exception.
            if (null != request.Type && false == Enum.TryParse(request.Type, true, out artifactType))
                throw new ArgumentOutOfRangeException("Unknown artifact type: " + request.Type);

            // Auto is resolved from the path's extension with a case-insensitive match, whether it
            // was defaulted or sent explicitly. For example, app.NUPKG becomes NuGetPackage, and
            // any other extension, or none, becomes File.
            if (artifactType == ArtifactType.Auto)
            {
                var extension = Path.GetExtension(request.Path);

                if (extension.Equals(".cspkg", StringComparison.OrdinalIgnoreCase))
                {
                    artifactType = ArtifactType.AzureCloudService;
                }
                else if (extension.Equals(".cscfg", StringComparison.OrdinalIgnoreCase))
                {
                    artifactType = ArtifactType.AzureCloudServiceConfig;
                }
                else if (extension.Equals(".nupkg", StringComparison.OrdinalIgnoreCase))
                {
                    artifactType = ArtifactType.NuGetPackage;
                }
                else if (extension.Equals(".dacpac", StringComparison.OrdinalIgnoreCase))
                {
                    artifactType = ArtifactType.SsdtPackage;
                }
                else if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    artifactType = ArtifactType.Zip;
                }
                else
                {
                    artifactType = ArtifactType.File;
                }
            }

            var context = _contextService.GetBuildContext();
            var artifact = new BuildArtifactModel
            {
                FileName = request.FileName, 
                Name = request.Name, 
                Path = request.Path,
                Type = artifactType
            };
            // The artifact is added to the context before the file size is read and the server is
            // called, so it stays recorded even if either later step throws.
            context.AddOrUpdateArtifact(artifact);
            
            var size = FileSystemUtility.GetFileSize(request.Path);
            var uploadUrl = await SignalrClient.AddArtifact(context.JobId, request.FileName, request.Name, artifactType.ToString(), "", size);
            // Deployment providers read the artifact's size and URL from the context.
            artifact.Size = size;
            artifact.Url = uploadUrl;

            return new AddArtifactResponse { UploadUrl = uploadUrl, StorageType = context.ArtifactStorageType};
        }

        [HttpPut]
        [Route("api/artifacts")]
        public async Task UpdateArtifact([FromBody]UpdateArtifactRequest request)
        {
            Trace.TraceInformation("ArtifactsController.UpdateArtifact: {0}, {1}", request.FileName, request.Size);

            var context = _contextService.GetBuildContext();
            await SignalrClient.UpdateArtifact(context.JobId, request.FileName, request.Size);
        }
    }
}
