using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using Landedex.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;

namespace Landedex.Configuration
{
    public static class ConfigurationBuilderExtensions
    {
        /// <summary>
        /// Adds the settings file shipped in the application folder ("{fileName}.json") and, when
        /// an environment is named, "{fileName}.{environment}.json" over it. Both are optional, so
        /// a program can run on environment variables and the command line alone.
        /// </summary>
        public static IConfigurationBuilder ConfigureJsonSettings(this IConfigurationBuilder builder, string environment, string appName, string fileName)
        {
            var directory = EnvironmentUtility.GetApplicationDirectory();
            var files = new List<string> { fileName + ".json" };
            if (!string.IsNullOrEmpty(environment))
            {
                files.Add(fileName + "." + environment + ".json");
            }

            foreach (var file in files)
            {
                var path = Path.Combine(directory, file);
                Trace.TraceInformation("{0} settings file: {1}{2}", appName, path, File.Exists(path) ? "" : " (not found)");
                builder.AddJsonFile(path, optional: true, reloadOnChange: false);
            }

            return builder;
        }

        /// <summary>
        /// Adds the values of a key under HKEY_LOCAL_MACHINE. Each value name is put behind the
        /// prefix, and dots separate sections, so with prefix "LandeDex." the value "DataDir"
        /// becomes the setting "LandeDex:DataDir".
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static IConfigurationBuilder AddRegistry(this IConfigurationBuilder builder, string keyPath, string prefix, bool optional)
        {
            var values = new Dictionary<string, string>();
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                if (key == null)
                {
                    if (!optional)
                    {
                        throw new InvalidOperationException($"Registry key HKEY_LOCAL_MACHINE\\{keyPath} does not exist.");
                    }
                    return builder;
                }

                foreach (var name in key.GetValueNames())
                {
                    values[(prefix + name).Replace('.', ':')] = Convert.ToString(key.GetValue(name));
                }
            }

            return builder.AddInMemoryCollection(values);
        }
    }
}
