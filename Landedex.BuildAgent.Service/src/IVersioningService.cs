namespace Landedex.BuildAgent.Service
{
    public interface IVersioningService
    {
        /// <summary>
        /// Writes the build's versions into the AssemblyInfo files and SDK-style projects the job
        /// names.
        /// </summary>
        void PatchAssemblyInfo();

        void PatchDotnetCsproj();
    }
}
