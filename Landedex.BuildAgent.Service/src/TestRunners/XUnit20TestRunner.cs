/*
 * Collects xUnit 2 test assemblies and builds xunit.console command lines, one per assembly.
 * DiscoverAssembly skips xUnit's own DLLs and a few helper DLLs by file name. It keeps assemblies
 * that reference xunit.core and splits them into a 64-bit list and an AnyCPU/x86 list.
 * GetRunCommands runs the AnyCPU/x86 group through the x86 console first, then the 64-bit group
 * through the plain console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Landedex.Contracts;

namespace Landedex.BuildAgent.TestRunners
{
    public class XUnit20TestRunner : ITestRunner
    {
        public string XUnitFrameworkAssembly = "xunit.core";

        private IList<string> assemblies_AnyCpu_X86 = new List<string>();
        private IList<string> assemblies_X64 = new List<string>();

        /// <summary>
        /// Compared case-insensitively against the file name alone, and checked before any
        /// references are scanned.
        /// </summary>
        public static Dictionary<string, bool> ignoredAssemblies = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            {"xunit.core.dll", true},
            {"xunit.assert.dll", true},
            {"xunit.abstractions.dll", true},
            {"xunit.execution.dll", true},
            {"xunit.execution.desktop.dll", true},
            {"xunit.execution.MonoAndroid.dll", true},
            {"xunit.runner.tdnet.dll", true},
            {"xunit.runner.msbuild.dll", true},
            {"xunit.runner.utility.dll", true},
            {"xunit.extensions.dll", true},
            {"FluentAssertions.dll", true}
        };

        public string Name => "xUnit 2.0";

        public void DiscoverAssembly(AssemblyInfo assembly)
        {
            var assemblyFileName = Path.GetFileName(assembly.Path);
            if (ignoredAssemblies.ContainsKey(assemblyFileName))
            {
                return;
            }

            var xunitAssembly = assembly.References.Any(r => r.Name.Equals(XUnitFrameworkAssembly, StringComparison.InvariantCultureIgnoreCase));
            if (!xunitAssembly)
            {
                return;
            }

            // Only Amd64 goes to the 64-bit list, so AnyCPU assemblies run under the x86 console.
            if (assembly.ProcessorArchitecture == System.Reflection.ProcessorArchitecture.Amd64)
            {
                // 64-bit
                assemblies_X64.Add(assembly.Path);
            }
            else
            {
                // AnyCpu, x86 etc
                assemblies_AnyCpu_X86.Add(assembly.Path);
            }
        }

        public IList<string> GetRunCommands(IList<string> categories, bool excludeCategories)
        {
            var commands = new List<string>();

            // AnyCpu, x86
            RunForArchitecture(commands, assemblies_AnyCpu_X86, @"%xunit20%\xunit.console.x86", categories, excludeCategories);

            // x64
            RunForArchitecture(commands, assemblies_X64, @"%xunit20%\xunit.console", categories, excludeCategories);

            return commands;
        }

        public void RunForArchitecture(IList<string> commands, IList<string> assemblies, string runnerPath, IList<string> categories, bool excludeCategories)
        {
            if (assemblies.Count == 0)
            {
                return;
            }

            // xunit 2 does not support running multiple assemblies at once anymore
            foreach (var assembly in assemblies)
            {
                var sb = new StringBuilder();
                // Each command is the runner, then the quoted assembly path, then -landedex, e.g.
                // %xunit20%\xunit.console.x86 "C:\t\A.dll" -landedex.
                sb.AppendFormat(@"{0} ""{1}"" -landedex", runnerPath, assembly);

                if (categories.Count > 0)
                {
                    // Each category becomes its own switch, e.g. [Slow, Db] excluded gives
                    // -notrait "category=Slow" -notrait "category=Db". The same filter is appended
                    // to every assembly's command.
                    sb.Append(" ").Append(string.Join(" ", categories.Select(c => string.Format("{0} \"category={1}\"", (excludeCategories ? "-notrait" : "-trait"), c)).ToArray()));
                }

                commands.Add(sb.ToString());
            }
        }
    }
}
