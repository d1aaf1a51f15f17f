/*
 * Gives shells a view of the current build context. On each access, the environment variables and
 * current directory are read from the context the build context service returns, and the directory
 * is written back to it. Changes therefore land in that shared context, not in this object.
 */
using System.Collections.Generic;
using Landedex.BuildAgent.Shells;

namespace Landedex.BuildAgent.Service
{
    public class ShellContext : IShellContext
    {
        private IBuildContextService _contextService;
        public IDictionary<string, string> EnvironmentVariables { get { return _contextService.GetBuildContext().EnvironmentVariables; } }
        public string CurrentDirectory
        { 
            get
            {
                return _contextService.GetBuildContext().CurrentDirectory;
            }
            set
            {
                _contextService.GetBuildContext().CurrentDirectory = value;
            }
        }

        public ShellContext(IBuildContextService contextService)
        {
            _contextService = contextService;
        }
    }
}
