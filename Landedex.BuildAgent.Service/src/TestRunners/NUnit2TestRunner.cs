/*
 * Gathers NUnit 2.x test assemblies and builds nunit-console command lines for them.
 * DiscoverAssembly keeps any assembly whose nunit.framework reference has a major version below 3.
 * It splits them into an x86 list and an AnyCPU/64-bit list. GetRunCommands then emits up to two
 * commands, x86 first, each listing every assembly in its group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Landedex.Contracts;

namespace Landedex.BuildAgent.TestRunners
{
    public class NUnit2TestRunner : ITestRunner
    {
        public string NUnitFrameworkAssembly = "nunit.framework";

        private IList<string> assembliesAnyCpuX64 = new List<string>();
        private IList<string> assembliesX86 = new List<string>();

        public string Name => "NUnit2";

        public void DiscoverAssembly(AssemblyInfo assembly)
        {
            // Look for NUnit 2
            var nunit2Assembly = assembly.References.Any(r => r.Name.Equals(NUnitFrameworkAssembly, StringComparison.InvariantCultureIgnoreCase) && r.Version.Major < 3);
            if (!nunit2Assembly)
            {
                return;
            }

            // Only an exact X86 architecture goes to the 32-bit console; AnyCPU runs under the
            // default console.
            if (assembly.ProcessorArchitecture == System.Reflection.ProcessorArchitecture.X86)
            {
                assembliesX86.Add(assembly.Path);
            }
            else
            {
                // AnyCpu and 64-bit
                assembliesAnyCpuX64.Add(assembly.Path);
            }
        }

        public IList<string> GetRunCommands(IList<string> categories, bool excludeCategories)
        {
            var commands = new List<string>();

            RunForArchitecture(commands, assembliesX86, "nunit-console-x86", categories, excludeCategories);
            RunForArchitecture(commands, assembliesAnyCpuX64, "nunit-console", categories, excludeCategories);

            return commands;
        }

        public void RunForArchitecture(IList<string> commands, IList<string> assemblies, string runnerPath, IList<string> categories, bool excludeCategories)
        {
            if (assemblies.Count == 0)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.Append(runnerPath);

            // Assemblies
            foreach (var assembly in assemblies)
            {
                sb.AppendFormat(" \"{0}\"", assembly);
            }

            if (categories.Count > 0)
            {
                // The filter follows the assembly paths and has no quotes, e.g. [Slow, Db]
                // excluded gives /exclude=Slow,Db.
                sb.AppendFormat(" /{0}={1}", (excludeCategories ? "exclude" : "include"), string.Join(",", categories));
            }

            commands.Add(sb.ToString());
        }
    }
}
