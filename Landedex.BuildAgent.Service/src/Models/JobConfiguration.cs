/*
 * A plain data model of one build job: seventeen script lists, value lists, mode strings and
 * packaging, version-patching and NuGet flags, with small types for the parts. SecurableVariable
 * pairs a name with a StringValue, so the encrypted flag goes with each value, and
 * DeploymentConfiguration reuses both types for its filters and settings. The only logic is the
 * default values.
 */
using System.Collections.Generic;

namespace Landedex.BuildAgent.Models
{
    /// <summary>
    /// What the job's configuration asks for, step by step. Script lists may be null; the other
    /// lists are always there.
    /// </summary>
    public class JobConfiguration
    {
        /// <summary>
        /// The script lists have no initializer, so an unset list is null and a reader must check
        /// for null before iterating.
        /// </summary>
        public IList<BuildScript> HotFixScripts { get; set; }
        public IList<BuildScript> InitScripts { get; set; }
        public IList<BuildScript> InstallScripts { get; set; }
        public IList<BuildScript> BeforeBuildScripts { get; set; }
        public IList<BuildScript> BuildScripts { get; set; }
        public IList<BuildScript> AfterBuildScripts { get; set; }
        public IList<BuildScript> BeforePackageScripts { get; set; }
        public IList<BuildScript> BeforeTestScripts { get; set; }
        public IList<BuildScript> TestScripts { get; set; }
        public IList<BuildScript> AfterTestScripts { get; set; }
        public IList<BuildScript> BeforeDeployScripts { get; set; }
        public IList<BuildScript> DeployScripts { get; set; }
        public IList<BuildScript> AfterDeployScripts { get; set; }
        public IList<BuildScript> OnBuildSuccessScripts { get; set; }
        public IList<BuildScript> OnBuildErrorScripts { get; set; }
        public IList<BuildScript> OnBuildFinishScripts { get; set; }
        public IList<BuildScript> OnImageBakeScripts { get; set; }

        /// <summary>
        /// Each variable's value is a StringValue, so it carries its own IsEncrypted flag rather
        /// than the variable.
        /// </summary>
        public IList<SecurableVariable> EnvironmentVariables { get; set; } = new List<SecurableVariable>();
        /// <summary>
        /// Configuration, Platform, Stacks, Services and the test lists hold StringValue too, so
        /// any single entry may be marked encrypted.
        /// </summary>
        public IList<StringValue> Configuration { get; set; } = new List<StringValue>();
        public IList<StringValue> Platform { get; set; } = new List<StringValue>();
        public IList<StringValue> Stacks { get; set; } = new List<StringValue>();
        public IList<StringValue> Services { get; set; } = new List<StringValue>();
        public IList<StringValue> TestCategories { get; set; } = new List<StringValue>();
        public IList<StringValue> TestAssemblies { get; set; } = new List<StringValue>();

        /// <summary>
        /// "path" or "path -> dependency; dependency".
        /// </summary>
        public IList<StringValue> CacheEntries { get; set; } = new List<StringValue>();
        /// <summary>
        /// Each entry pairs one IP address with one host name.
        /// </summary>
        public IList<HostEntry> HostsEntries { get; set; } = new List<HostEntry>();
        /// <summary>
        /// Each deployment carries its own provider, branch filter and variable filter, so one job
        /// may list several of them.
        /// </summary>
        public IList<DeploymentConfiguration> Deployments { get; set; } = new List<DeploymentConfiguration>();

        /// <summary>
        /// "none", "msbuild" or "script".
        /// </summary>
        public string BuildMode { get; set; }

        /// <summary>
        /// "none", "auto" or "script".
        /// </summary>
        public string TestMode { get; set; }

        /// <summary>
        /// "none", "providers" or "script".
        /// </summary>
        public string DeployMode { get; set; }

        public string TestCategoriesMode { get; set; }
        public string TestAssembliesMode { get; set; }
        public string MSBuildProjectFileName { get; set; }
        public string MSBuildVerbosity { get; set; }
        /// <summary>
        /// An unset flag is false, so building in parallel is off unless the configuration turns it
        /// on.
        /// </summary>
        public bool MSBuildInParallel { get; set; }
        public string CloneFolder { get; set; }

        /// <summary>
        /// All nine packaging flags start false, so nothing is packaged unless a flag is set.
        /// </summary>
        public bool PackageAzureCloudServiceProjects { get; set; }
        public bool PackageWebApplicationProjects { get; set; }
        public bool PackageWebApplicationProjectsXCopy { get; set; }
        public bool PackageNuGetProjects { get; set; }
        public bool PackageNuGetSymbols { get; set; }
        public bool IncludeNuGetReferences { get; set; }
        public bool UseSnupkgFormat { get; set; }
        public bool PackageAspNetCoreProjects { get; set; }
        public bool PackageDotnetConsoleProjects { get; set; }

        /// <summary>
        /// The format strings below are used with this flag; the flag starts false, so nothing is
        /// patched when it is unset.
        /// </summary>
        public bool PatchAssemblyInfo { get; set; }
        public string AssemblyInfoFile { get; set; }
        public string AssemblyVersionFormat { get; set; }
        public string AssemblyFileVersionFormat { get; set; }
        public string AssemblyInformationalVersionFormat { get; set; }

        /// <summary>
        /// Same arrangement as the assembly info group: one switch, one target file and one format
        /// string for each csproj version property.
        /// </summary>
        public bool PatchDotnetCsproj { get; set; }
        public string DotnetCsprojFile { get; set; }
        public string DotnetCsprojVersionFormat { get; set; }
        public string DotnetCsprojVersionPrefixFormat { get; set; }
        public string DotnetCsprojPackageVersionFormat { get; set; }
        public string DotnetCsprojAssemblyVersionFormat { get; set; }
        public string DotnetCsprojFileVersionFormat { get; set; }
        public string DotnetCsprojInformationalVersionFormat { get; set; }

        /// <summary>
        /// Both start false, so no NuGet source is configured by default.
        /// </summary>
        public bool ConfigureNuGetAccountSource { get; set; }
        public bool ConfigureNuGetProjectSource { get; set; }
    }

    /// <summary>
    /// Language is "sh", "pwsh", "ps", "cmd" or null for the platform's default. DisplayScript
    /// is echoed instead of the script; "" echoes nothing.
    /// </summary>
    public class BuildScript
    {
        /// <summary>
        /// Script may hold several commands chained with " &amp;&amp; ", as
        /// RepositoryCloningService builds it.
        /// </summary>
        public string Script { get; set; }
        public string Language { get; set; }
        public string DisplayScript { get; set; }
    }

    /// <summary>
    /// A value that may be secret: encrypted values arrive decrypted and are masked in the
    /// console.
    /// </summary>
    public class StringValue
    {
        /// <summary>
        /// Value holds the plain text even when IsEncrypted is true; the flag only controls
        /// masking.
        /// </summary>
        public string Value { get; set; }
        public bool IsEncrypted { get; set; }
    }

    /// <summary>
    /// Value has no initializer, so it is null until set.
    /// </summary>
    public class SecurableVariable
    {
        public string Name { get; set; }
        public StringValue Value { get; set; }
    }

    public class HostEntry
    {
        public string IP { get; set; }
        public string Host { get; set; }
    }

    /// <summary>
    /// One provider deployment, run only on the listed branches and when the listed variables
    /// match.
    /// </summary>
    public class DeploymentConfiguration
    {
        /// <summary>
        /// Provider has no default, so a deployment with no provider leaves it null.
        /// </summary>
        public string Provider { get; set; }
        public IList<StringValue> OnBranch { get; set; } = new List<StringValue>();
        public IList<SecurableVariable> OnEnvironmentVariables { get; set; } = new List<SecurableVariable>();
        public IList<SecurableVariable> ProviderSettings { get; set; } = new List<SecurableVariable>();
    }
}
