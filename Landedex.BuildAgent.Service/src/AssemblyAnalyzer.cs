/*
 * Reads a compiled library's main module with Mono.Cecil and copies its name, version, runtime
 * version and architecture into an AssemblyInfo, adding one shallow AssemblyInfo per referenced
 * assembly.
 */
using System.Linq;
using Mono.Cecil;

namespace Landedex.BuildAgent.Service
{
    public class AssemblyAnalyzer
    {
        public static AssemblyInfo Analyze(string assemblyPath)
        {
            // The using block disposes the module once the result is built.
            using (var module = ModuleDefinition.ReadModule(assemblyPath))
            {
                var assemblyInfo = new AssemblyInfo
                    {
                        Path = assemblyPath,
                        Name = module.Assembly.Name.Name,
                        FullName = module.Assembly.Name.FullName,
                        Version = module.Assembly.Name.Version,
                        RuntimeVersion = module.RuntimeVersion,
                        ProcessorArchitecture = System.Reflection.ProcessorArchitecture.X86
                    };

                // Every architecture other than AMD64, such as ARM64, is reported as X86.
                if (module.Architecture == TargetArchitecture.AMD64)
                {
                    assemblyInfo.ProcessorArchitecture = System.Reflection.ProcessorArchitecture.Amd64;
                }

                // Reference entries carry only name, full name and version; their Path,
                // RuntimeVersion and References stay unset.
                assemblyInfo.References = module.AssemblyReferences.Select(ar => new AssemblyInfo { Name = ar.Name, FullName = ar.FullName, Version = ar.Version }).ToList();

                return assemblyInfo;
            }
        }
    }
}
