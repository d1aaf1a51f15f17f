/*
 * Collects xUnit 1 test assemblies and builds one xunit.console command line per assembly.
 * DiscoverAssembly skips the framework and helper DLLs by file name. It keeps assemblies that
 * reference xunit and sorts each into one of four lists, by processor architecture and CLR
 * version. GetRunCommands walks the lists in a fixed order and gives each its own console variant,
 * so all commands of one group come before those of the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Landedex.Contracts;

namespace Landedex.BuildAgent.TestRunners
{
    public class XUnitTestRunner : ITestRunner
    {
        public string XUnitFrameworkAssembly = "xunit";

        private IList<string> assemblies_AnyCpu_X86_Clr4 = new List<string>();
        private IList<string> assemblies_X64_Clr4 = new List<string>();
        private IList<string> assemblies_AnyCpu_X86_Clr2 = new List<string>();
        private IList<string> assemblies_X64_Clr2 = new List<string>();

        /// <summary>
        /// Compared case-insensitively against the file name only, before any references are
        /// scanned.
        /// </summary>
        public static Dictionary<string, bool> ignoredAssemblies = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            {"xunit.dll", true},
            {"xunit.runner.msbuild.dll", true},
            {"xunit.runner.tdnet.dll", true},
            {"xunit.runner.utility.dll", true},
            {"xunit.extensions.dll", true},
            {"FluentAssertions.dll", true}
        };

        public string Name => "xUnit";

        public void DiscoverAssembly(AssemblyInfo assembly)
        {
            var assemblyFileName = Path.GetFileName(assembly.Path);
            if (ignoredAssemblies.ContainsKey(assemblyFileName))
            {
                return;
            }

            // Look for xunit framework
            var xunitAssembly = assembly.References.Any(r => r.Name.Equals(XUnitFrameworkAssembly, StringComparison.InvariantCultureIgnoreCase));
            if (!xunitAssembly)
            {
                return;
            }

            // Only Amd64 is 64-bit. A runtime string starting with v4. picks a CLR4 list, and
            // anything else, such as v2.0.50727, picks a CLR2 list.
            if (assembly.ProcessorArchitecture == System.Reflection.ProcessorArchitecture.Amd64)
            {
                // 64-bit
                if (assembly.RuntimeVersion.StartsWith("v4."))
                {
                    // NET 4.0+
                    assemblies_X64_Clr4.Add(assembly.Path);
                }
                else
                {
                    assemblies_X64_Clr2.Add(assembly.Path);
                }
            }
            else
            {
                // 32-bit
                if (assembly.RuntimeVersion.StartsWith("v4."))
                {
                    // NET 4.0+
                    assemblies_AnyCpu_X86_Clr4.Add(assembly.Path);
                }
                else
                {
                    assemblies_AnyCpu_X86_Clr2.Add(assembly.Path);
                }
            }
        }

        public IList<string> GetRunCommands(IList<string> categories, bool excludeCategories)
        {
            var commands = new List<string>();

            // The order is x86 CLR2, x86 CLR4, x64 CLR2, x64 CLR4, each mapped to its own console
            // executable name.
            RunForArchitecture(commands, assemblies_AnyCpu_X86_Clr2, @"xunit.console.x86", categories, excludeCategories);
            RunForArchitecture(commands, assemblies_AnyCpu_X86_Clr4, @"xunit.console.clr4.x86", categories, excludeCategories);
            RunForArchitecture(commands, assemblies_X64_Clr2, @"xunit.console", categories, excludeCategories);
            RunForArchitecture(commands, assemblies_X64_Clr4, @"xunit.console.clr4", categories, excludeCategories);

            return commands;
        }

        public void RunForArchitecture(IList<string> commands, IList<string> assemblies, string runnerPath, IList<string> categories, bool excludeCategories)
        {
            if (assemblies.Count == 0)
            {
                return;
            }

            // xunit does not support running multiple assemblies at once
            foreach (var assembly in assemblies)
            {
                var sb = new StringBuilder();
                // Each command starts with the runner, the quoted path and /landedex, e.g.
                // xunit.console.clr4 "A.dll" /landedex.
                sb.AppendFormat(@"{0} ""{1}"" /landedex", runnerPath, assembly);

                if (categories.Count > 0)
                {
                    // Each category gets its own slash-prefixed switch, whose text is chosen by
                    // excludeCategories; e.g. [Slow] included gives /trait "category=Slow".
                    sb.Append(" ").Append(string.Join(" ", categories.Select(c => string.Format("/{0} \"category={1}\"", (excludeCategories ? "-trait" : "trait"), c)).ToArray()));
                }

                commands.Add(sb.ToString());
            }
        }
    }
}
