/*
 * Reads settings from the LandeDex section of the injected configuration, either as one value by
 * its key or as the whole section bound to a new object.
 */
using Landedex.Services;
using Microsoft.Extensions.Configuration;

namespace Landedex.Configuration
{
    public class ApplicationSettings : IApplicationSettings
    {
        public const string SECTION_NAME = "LandeDex";

        private readonly IConfiguration _configuration;

        public ApplicationSettings(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string GetSetting(string name)
        {
            return _configuration[SECTION_NAME + ":" + name];
        }

        public T GetSettings<T>() where T : new()
        {
            // Get returns null when the section holds nothing, so the fallback hands back a fresh
            // T with its own defaults.
            return _configuration.GetSection(SECTION_NAME).Get<T>() ?? new T();
        }
    }
}
