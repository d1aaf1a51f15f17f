/*
 * Accepts BuildArtifactModel entries through AddArtifact and exposes an asynchronous Package step.
 */
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;

namespace Landedex.BuildAgent.Service
{
    public interface IArtifactService
    {
        Task Package();

        void AddArtifact(BuildArtifactModel artifact);
    }
}
