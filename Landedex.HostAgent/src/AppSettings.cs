/*
 * Exposes the host agent's named settings as static properties that read through one shared
 * IApplicationSettings on each access, so nothing is cached. ApplicationSettings must be assigned
 * before any getter runs, because every getter dereferences it.
 */
namespace Landedex.HostAgent
{
    using Landedex.Services;
    using Autofac;
    using Autofac.Core;

    public class AppSettings
    {
        public static IApplicationSettings ApplicationSettings { get; set; }
        public static string DataDir => ApplicationSettings.GetSetting("DataDir");
        public static string LandeDexUrl => ApplicationSettings.GetSetting("LandeDexUrl");
        public static string AuthorizationToken => ApplicationSettings.GetSetting("AuthorizationToken");

        /// <summary>
        /// TryParse's result is ignored, so a missing or non-numeric value such as "abc" reads as 0
        /// instead of throwing.
        /// </summary>
        public static int MaintenanceBackoffTimeout {
            get
            {
                int.TryParse(ApplicationSettings.GetSetting("MaintenanceBackoffTimeout"), out int value);
                return value;
            }
        }
        
        /// <summary>
        /// Hyper-V work is only simulated when this is "true", so the agent runs where Hyper-V
        /// does not.
        /// </summary>
        public static bool SimulationMode {
            // bool.TryParse accepts "true" or "false" in any case; anything else, including a
            // missing setting, reads as false.
            get
            {
                bool.TryParse(ApplicationSettings.GetSetting("SimulationMode"), out bool value);
                return value;
            }
        }

        /// <summary>
        /// Parsed the same way as MaintenanceBackoffTimeout, so unparsable input gives 0.
        /// </summary>
        public static int DefaultJobStartTimeout {
            get
            {
                int.TryParse(ApplicationSettings.GetSetting("DefaultJobStartTimeout"), out int value);
                return value;
            }
        }
    }
}
