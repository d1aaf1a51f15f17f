using System.Runtime.InteropServices;

namespace Landedex.Utilities
{
    /// <summary>
    /// The operating system this process runs on. Values are read once and never change while the
    /// process lives, so they are safe to use while containers are being built.
    /// </summary>
    public static class RuntimeInfo
    {
        public static bool IsWindows { get; } = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        public static bool IsLinux { get; } = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

        public static bool IsMac { get; } = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        public static bool IsFreeBsd { get; } = RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD);
    }
}
