using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    /// <summary>
    /// Uploads the artifacts the build registered: a folder is zipped into its artifact's file
    /// name first, a path the build never produced is reported and skipped. Each upload goes to
    /// the URL the server gives for it; its size and URL are then recorded on the build context.
    /// Artifacts that scripts push through the API are uploaded by the scripts themselves.
    /// </summary>
    public class ArtifactService : IArtifactService
    {
        private readonly IBuildContextService _contextService;
        private readonly IRemoteConsole _console;
        private readonly Lazy<ISignalrClient> _signalrClient;
        private readonly List<BuildArtifactModel> _artifacts = new List<BuildArtifactModel>();

        public ArtifactService(IBuildContextService contextService, ISignalrClientFactory signalrClientFactory, IRemoteConsole console)
        {
            _contextService = contextService;
            _console = console;
            _signalrClient = new Lazy<ISignalrClient>(signalrClientFactory.GetClient);
        }

        public void AddArtifact(BuildArtifactModel artifact)
        {
            lock (_artifacts)
            {
                _artifacts.Add(artifact);
            }
            _contextService.GetBuildContext().AddOrUpdateArtifact(artifact);
        }

        public async Task Package()
        {
            var context = _contextService.GetBuildContext();
            List<BuildArtifactModel> artifacts;
            lock (_artifacts)
            {
                artifacts = new List<BuildArtifactModel>(_artifacts);
                _artifacts.Clear();
            }

            foreach (var artifact in artifacts)
            {
                var path = Path.IsPathRooted(artifact.Path) ? artifact.Path : Path.Combine(context.BuildFolder, artifact.Path);
                if (Directory.Exists(path))
                {
                    var zip = Path.Combine(Path.GetTempPath(), StringExtensions.GenerateRandomString(10), artifact.FileName);
                    Directory.CreateDirectory(Path.GetDirectoryName(zip));
                    ZipFile.CreateFromDirectory(path, zip);
                    path = zip;
                }
                else if (!File.Exists(path))
                {
                    _console.WriteLine($"Artifact '{artifact.Path}' was not found", ConsoleColor.Yellow);
                    continue;
                }

                var size = FileSystemUtility.GetFileSize(path);
                _console.Write($"Uploading artifact {artifact.FileName} ({size:N0} bytes)...");
                var url = await _signalrClient.Value.AddArtifact(context.JobId, artifact.FileName, artifact.Name, artifact.Type.ToString(), context.ArtifactStorageType ?? "", size);
                await WebTransferUtility.UploadWithProgress(path, url, 10 * 60 * 1000, null, null, true, size, 0);
                await _signalrClient.Value.UpdateArtifact(context.JobId, artifact.FileName, size);
                _console.WriteLine("OK", ConsoleColor.Green);

                artifact.Size = size;
                artifact.Url = url;
                context.AddOrUpdateArtifact(artifact);
            }
        }
    }
}
