/*
 * Finds MSTest test assemblies and builds a single vstest.console command line for all of them.
 * DiscoverAssembly skips the MSTest framework and adapter DLLs by file name. It keeps any other
 * assembly that references either the QualityTools unit test framework or
 * TestPlatform.TestFramework. GetRunCommands returns an empty list or exactly one command; it does
 * not split by architecture or runtime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Landedex.Contracts;

namespace Landedex.BuildAgent.TestRunners
{
    public class VsTestRunner : ITestRunner
    {
        public string UnitTestFrameworkAssembly = "Microsoft.VisualStudio.QualityTools.UnitTestFramework";
        public string UnitTestFrameworkAssembly_VS2017 = "Microsoft.VisualStudio.TestPlatform.TestFramework";

        private IList<string> assemblies = new List<string>();

        /// <summary>
        /// Matched case-insensitively on file name only, so these DLLs are skipped wherever they
        /// were copied.
        /// </summary>
        public static Dictionary<string, bool> ignoredAssemblies = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            {"Microsoft.VisualStudio.TestPlatform.MSTest.TestAdapter.dll", true},
            {"Microsoft.VisualStudio.TestPlatform.MSTestAdapter.PlatformServices.dll", true},
            {"Microsoft.VisualStudio.TestPlatform.MSTestAdapter.PlatformServices.Interface.dll", true},
            {"Microsoft.VisualStudio.TestPlatform.TestFramework.Extensions.dll", true},
            {"Microsoft.VisualStudio.TestPlatform.TestFramework.dll", true}
        };

        public string Name => "MSTest";

        public void DiscoverAssembly(AssemblyInfo assembly)
        {
            var assemblyFileName = Path.GetFileName(assembly.Path);
            if (ignoredAssemblies.ContainsKey(assemblyFileName))
            {
                return;
            }

            // Look for VS Unit Test framework
            if (assembly.References.Any(
                    r => r.Name == UnitTestFrameworkAssembly ||
                    r.Name == UnitTestFrameworkAssembly_VS2017))
            {
                assemblies.Add(assembly.Path);
            }
        }

        public IList<string> GetRunCommands(IList<string> categories, bool excludeCategories)
        {
            var commands = new List<string>();

            if (assemblies.Count == 0)
            {
                return commands;
            }

            var sb = new StringBuilder();
            sb.Append("vstest.console /logger:Landedex");

            // Exclusions are joined by & and inclusions by |, e.g. [Slow, Db] gives
            // "TestCategory!=Slow&TestCategory!=Db" or "TestCategory=Slow|TestCategory=Db". The
            // filter comes before the assembly paths.
            if (categories.Count > 0)
            {
                if (excludeCategories)
                {
                    sb.AppendFormat(" /TestCaseFilter:\"{0}\"", string.Join("&", categories.Select(c => "TestCategory!=" + c).ToArray()));
                }
                else
                {
                    sb.AppendFormat(" /TestCaseFilter:\"{0}\"", string.Join("|", categories.Select(c => "TestCategory=" + c).ToArray()));
                }
            }

            // Assemblies
            foreach (var assembly in assemblies)
            {
                sb.AppendFormat(" \"{0}\"", assembly);
            }

            commands.Add(sb.ToString());

            return commands;
        }
    }
}
