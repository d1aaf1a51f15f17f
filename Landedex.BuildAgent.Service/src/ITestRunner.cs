using System.Collections.Generic;

namespace Landedex.BuildAgent
{
    /// <summary>
    /// A .NET Framework test runner: it is shown every test assembly found and then gives the
    /// command lines that run the ones it can run.
    /// </summary>
    public interface ITestRunner
    {
        string Name { get; }

        void DiscoverAssembly(AssemblyInfo assembly);

        IList<string> GetRunCommands(IList<string> categories, bool excludeCategories);
    }
}
