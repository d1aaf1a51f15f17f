/*
 * Declares one synchronous call that configures NuGet package sources.
 */
namespace Landedex.BuildAgent.Service
{
    public interface INuGetService
    {
        void ConfigureNuGetSources();
    }
}
