using System;
using System.Collections.Generic;
using System.Reflection;

namespace Landedex.BuildAgent
{
    /// <summary>
    /// What AssemblyAnalyzer read from a compiled library; RuntimeVersion has the "v4.0.30319"
    /// form.
    /// </summary>
    public class AssemblyInfo
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public Version Version { get; set; }
        public string RuntimeVersion { get; set; }
        public ProcessorArchitecture ProcessorArchitecture { get; set; }
        public IList<AssemblyInfo> References { get; set; } = new List<AssemblyInfo>();
    }
}
