using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Landedex.Utilities
{
    public static class EnvironmentUtility
    {
        /// <summary>
        /// The folder the program's files were installed to, which is not always the current
        /// directory (a Windows service starts in the system folder).
        /// </summary>
        public static string GetApplicationDirectory()
        {
            return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static string GetUserHomeDirectory()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        /// <summary>
        /// Looks the file up in each PATH folder in turn and returns the first full path found, or
        /// null when no folder holds it. A name with a folder part is checked as it is.
        /// </summary>
        public static string FindExecutablePath(string fileName)
        {
            if (Path.GetFileName(fileName) != fileName)
            {
                return File.Exists(fileName) ? Path.GetFullPath(fileName) : null;
            }

            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var folder in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = Path.Combine(folder.Trim('"'), fileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Tweaks are process environment variables that tune timeouts and buffer sizes; an unset
        /// or non-numeric value gives the default.
        /// </summary>
        public static int GetTweakEnvironmentVariable(string name, int defaultValue)
        {
            return int.TryParse(Environment.GetEnvironmentVariable(name), out int value) ? value : defaultValue;
        }

        /// <summary>
        /// A loopback port that no one listens on at the time of the call.
        /// </summary>
        public static int GetFreeTcpPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
