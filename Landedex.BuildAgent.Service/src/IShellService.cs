/*
 * Runs BuildScript items singly or as a named group, and can be stopped. GetExecutor looks up an
 * IShellExecutor by language, which AgentModule registers under the keys ps, pwsh, sh and cmd.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;

namespace Landedex.BuildAgent.Service
{
    public interface IShellService
    {
        IShellExecutor GetExecutor(string language);

        Task Run(BuildScript script, bool disableScriptEcho = false, bool hideOutput = false);

        Task Run(IList<BuildScript> scripts, string groupName = null, bool disableScriptEcho = false, bool hideOutput = false);

        void Stop();
    }
}
