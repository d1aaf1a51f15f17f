/*
 * Declares machine setup calls for a build, covering host name, password, environment variables,
 * the hosts file and the build folder. Four of them return tasks, and folder creation takes the
 * agent configuration.
 */
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;

namespace Landedex.BuildAgent.Service
{
    public interface IBuildEnvironmentService
    {
        Task ChangeHostname();

        Task ResetCurrentUserPassword();

        void UpdateEnvironmentPath();

        void SetStandardEnvironmentVariables();

        void SetUserEnvironmentVariables();

        void UpdateUserEnvironmentVariables();

        Task CreateBuildFolder(BuildAgentConfiguration agentConfiguration);

        Task UpdateHostsFile();

        void DeleteBuildFolder(bool deleteEmptyParents);
    }
}
