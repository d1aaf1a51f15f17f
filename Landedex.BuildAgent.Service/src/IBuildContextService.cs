/*
 * Supplies the BuildContext the controllers use for job id and build folder. It also replaces or
 * saves that context and reads environment variables, one lookup taking a default.
 */
using Landedex.BuildAgent.Models;

namespace Landedex.BuildAgent.Service
{
    public interface IBuildContextService
    {
        BuildContext GetBuildContext();

        string GetEnvironmentVariable(string name);

        string GetTweakEnvironmentVariable(string name, string defaultValue);

        void Set(BuildContext context);

        void Save(string jsonFileName);
    }
}
