/*
 * Gathers NUnit 3 test assemblies and builds nunit3-console command lines for them.
 * DiscoverAssembly keeps assemblies whose nunit.framework reference has major version exactly 3.
 * It splits them into x86 and AnyCPU/64-bit lists. GetRunCommands emits one command per non-empty
 * list and passes a platform label, which RunForArchitecture turns into the --x86 switch or
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Landedex.Contracts;

namespace Landedex.BuildAgent.TestRunners
{
    public class NUnit3TestRunner : ITestRunner
    {
        public string NUnitFrameworkAssembly = "nunit.framework";

        private IList<string> assembliesAnyCpuX64 = new List<string>();
        private IList<string> assembliesX86 = new List<string>();

        public string Name => "NUnit3";

        public void DiscoverAssembly(AssemblyInfo assembly)
        {
            // Look for NUnit 3
            var nunit3Assembly = assembly.References.Any(r => r.Name.Equals(NUnitFrameworkAssembly, StringComparison.InvariantCultureIgnoreCase) && r.Version.Major == 3);
            if (!nunit3Assembly)
            {
                return;
            }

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

            // Both groups use the same executable and differ only in this label, which must equal
            // the literal x86 that RunForArchitecture compares against.
            RunForArchitecture(commands, assembliesX86, "x86", categories, excludeCategories);
            RunForArchitecture(commands, assembliesAnyCpuX64, "AnyCPU", categories, excludeCategories);

            return commands;
        }

        public void RunForArchitecture(IList<string> commands, IList<string> assemblies, string platform, IList<string> categories, bool excludeCategories)
        {
            if (assemblies.Count == 0)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.Append("nunit3-console");

            // Assemblies
            foreach (var assembly in assemblies)
            {
                sb.AppendFormat(" \"{0}\"", assembly);
            }

            if (platform == "x86")
            {
                // x86 only
                sb.Append(" --x86");
            }

            if (categories.Count > 0)
            {
                var equalityOp = (excludeCategories ? "!=" : "==");
                // Excluded categories are joined with && and included ones with ||. A test
                // therefore passes if it has none of the excluded categories, or any of the
                // included ones. For example, [Slow, Db] excluded gives --where "cat != Slow &&
                // cat != Db".
                var whereExpr = string.Join((excludeCategories ? " && " : " || "), categories.Select(cat => string.Format("cat {0} {1}", equalityOp, cat)).ToArray());
                sb.AppendFormat(" --where \"{0}\"", whereExpr);
            }

            commands.Add(sb.ToString());
        }
    }
}
