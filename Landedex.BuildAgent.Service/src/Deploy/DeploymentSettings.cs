using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Utilities;

namespace Landedex.Deploy
{
    /// <summary>
    /// What the providers share: their settings, as DeploymentService hands them (names match
    /// whatever their case), and the artifacts they deploy.
    /// </summary>
    public static class DeploymentSettings
    {
        public static string Required(this Dictionary<string, string> settings, string provider, string name)
        {
            var value = settings.Optional(name);
            if (value == null)
            {
                throw new ArgumentException($"{provider} deployment needs the \"{name}\" setting.");
            }
            return value;
        }

        public static string Optional(this Dictionary<string, string> settings, string name, string defaultValue = null)
        {
            return settings.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value) ? value : defaultValue;
        }

        public static bool Flag(this Dictionary<string, string> settings, string name)
        {
            return "true".Equals(settings.Optional(name), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The file's path under the "folder" setting, or the file name alone when none is set.
        /// </summary>
        public static string InFolder(this Dictionary<string, string> settings, string fileName)
        {
            var folder = settings.Optional("folder", "").Trim('/');
            return folder.Length > 0 ? folder + "/" + fileName : fileName;
        }

        /// <summary>
        /// The artifacts the "artifact" setting names, by name or file name and separated by
        /// commas, or all of them; of the given types only, when types are given.
        /// </summary>
        public static IList<DeployableArtifact> SelectArtifacts(this DeploymentContext context, Dictionary<string, string> settings, params ArtifactType[] types)
        {
            var names = settings.Optional("artifact")?.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
            return context.Artifacts
                .Where(a => names == null || names.Any(n => n.Equals(a.Name, StringComparison.OrdinalIgnoreCase) || n.Equals(a.FileName, StringComparison.OrdinalIgnoreCase)))
                .Where(a => types.Length == 0 || types.Contains(a.Type))
                .ToList();
        }

        /// <summary>
        /// The artifact's file on the agent: where it was pushed from when it is still there,
        /// otherwise a download of its URL.
        /// </summary>
        public static async Task<string> GetFile(this DeployableArtifact artifact, CancellationToken cancellationToken)
        {
            if (!string.IsNullOrEmpty(artifact.LocalPath) && Path.IsPathRooted(artifact.LocalPath) && File.Exists(artifact.LocalPath))
            {
                return artifact.LocalPath;
            }
            if (string.IsNullOrEmpty(artifact.Url))
            {
                throw new FileNotFoundException($"Artifact \"{artifact.FileName}\" is neither on the agent nor uploaded.");
            }
            var file = Path.Combine(Path.GetTempPath(), "landedex-deploy-" + Guid.NewGuid().ToString("N"), artifact.FileName);
            await WebTransferUtility.DownloadWithProgress(artifact.Url, artifact.Size, file, 30 * 60 * 1000, null, null, false, artifact.Size, 0);
            return file;
        }
    }
}
