namespace Landedex.Services
{
    /// <summary>
    /// The program's settings. Setting "X" is the configuration key "LandeDex:X", so the JSON
    /// file, the registry, environment variables (LandeDex__X) and the command line
    /// (--LandeDex:X=...) all serve it.
    /// </summary>
    public interface IApplicationSettings
    {
        /// <summary>
        /// Returns null for a setting that no source holds.
        /// </summary>
        string GetSetting(string name);

        /// <summary>
        /// Binds the whole LandeDex section to a new object; settings no source holds keep the
        /// object's defaults.
        /// </summary>
        T GetSettings<T>() where T : new();
    }
}
