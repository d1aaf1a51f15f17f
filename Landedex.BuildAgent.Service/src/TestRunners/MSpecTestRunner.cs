/*
 * Collects MSpec test assemblies and turns them into mspec console command lines. DiscoverAssembly
 * is called once per candidate assembly. It sorts each one that references Machine.Specifications
 * into one of four lists, by processor architecture and CLR version. GetRunCommands then emits at
 * most one command per non-empty list, naming the matching runner and every assembly in that list.
 * The lists are never cleared, so one instance accumulates results across all discovery calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Landedex.Contracts;

namespace Landedex.BuildAgent.TestRunners
{
    public class MSpecTestRunner : ITestRunner
    {
        public string MSpecFrameworkAssembly = "Machine.Specifications";

        private IList<string> assemblies_AnyCpu_X86_Clr4 = new List<string>();
        private IList<string> assemblies_X64_Clr4 = new List<string>();
        private IList<string> assemblies_AnyCpu_X86_Clr2 = new List<string>();
        private IList<string> assemblies_X64_Clr2 = new List<string>();

        /// <summary>
        /// MSpec's own DLLs are skipped by file name alone, compared case-insensitively, whatever
        /// folder they sit in.
        /// </summary>
        public static Dictionary<string, bool> ignoredAssemblies = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            {"Machine.Specifications.dll", true},
            {"Machine.Specifications.clr4.dll", true},
            {"Machine.Specifications.Should.dll", true}
        };

        public string Name => "MSpec";

        public void DiscoverAssembly(AssemblyInfo assembly)
        {
            var assemblyFileName = Path.GetFileName(assembly.Path);
            if (ignoredAssemblies.ContainsKey(assemblyFileName))
            {
                return;
            }

            // Look for MSpec framework
            var msspecAssembly = assembly.References.Any(r => r.Name.Equals(MSpecFrameworkAssembly, StringComparison.InvariantCultureIgnoreCase));
            if (!msspecAssembly)
            {
                return;
            }

            // Only Amd64 counts as 64-bit; AnyCPU, x86 and any other value go to the 32-bit lists.
            // A runtime version such as v4.0.30319 picks a CLR4 list, while v2.0.50727 picks a
            // CLR2 list.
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

            // The order is fixed (x86 CLR2, x86 CLR4, x64 CLR2, x64 CLR4), and the returned list
            // follows it with empty groups left out.
            RunForArchitecture(commands, assemblies_AnyCpu_X86_Clr2, @"mspec-x86", categories, excludeCategories);
            RunForArchitecture(commands, assemblies_AnyCpu_X86_Clr4, @"mspec-x86-clr4", categories, excludeCategories);
            RunForArchitecture(commands, assemblies_X64_Clr2, @"mspec", categories, excludeCategories);
            RunForArchitecture(commands, assemblies_X64_Clr4, @"mspec-clr4", categories, excludeCategories);

            return commands;
        }

        private void RunForArchitecture(IList<string> commands, IList<string> assemblies, string runnerPath, IList<string> categories, bool excludeCategories)
        {
            if (assemblies.Count == 0)
            {
                return;
            }

            var sb = new StringBuilder();
            // Every command starts with the runner name followed by --landedex, before any filter
            // or path.
            sb.AppendFormat("{0} --landedex", runnerPath);

            if (categories.Count > 0)
            {
                // Categories are joined by commas and quoted once, e.g. [Slow, Db] excluded gives
                // -x "Slow,Db".
                sb.AppendFormat(" {0} \"{1}\"", (excludeCategories ? "-x" : "-i"), string.Join(",", categories));
            }

            // Assemblies
            foreach (var assembly in assemblies)
            {
                sb.AppendFormat(" \"{0}\"", assembly);
            }

            commands.Add(sb.ToString());
        }
    }
}
