/*
 * Tests glob matching of relative paths and FileSystemUtility's path helpers and directory scan.
 * The glob cases show that patterns and paths accept either slash and that ** may match zero or
 * more folders. They also show that * stays inside one folder and ? matches exactly one character.
 * The scan test builds a small tree in a temporary folder and expects each folder to be reported
 * before its contents.
 */
using System.IO;
using Landedex.Utilities;
using Xunit;

namespace Landedex.Tests.Common
{
    public class FileRulesTests
    {
        [Theory]
        [InlineData("**/AssemblyInfo.*", "src/App/Properties/AssemblyInfo.cs", true)]
        [InlineData("**/AssemblyInfo.*", "AssemblyInfo.cs", true)]
        [InlineData("src\\*.csproj", "src/App.csproj", true)]
        [InlineData("src/*.csproj", "src/App/App.csproj", false)]
        [InlineData("**\\*.Tests.dll", "bin\\Debug\\App.Tests.dll", true)]
        [InlineData("node_modules/**", "node_modules/a/b.js", true)]
        [InlineData("file?.txt", "file1.txt", true)]
        [InlineData("file?.txt", "file10.txt", false)]
        public void GlobMatchesRelativePaths(string pattern, string path, bool expected)
        {
            Assert.Equal(expected, new FileGlob(pattern).IsMatch(path));
        }

        [Fact]
        public void PathsAreSanitizedAndMadeRelative()
        {
            // The expected values are built with the platform separator, so the same assertions
            // hold on any operating system.
            var s = Path.DirectorySeparatorChar;
            // Doubled separators and backslashes become one platform separator, and the trailing
            // separator is dropped.
            Assert.Equal($"{s}home{s}u{s}projects", FileSystemUtility.SanitizeAbsolutePath("/home//u\\projects/"));
            Assert.Equal($"node_modules{s}x", FileSystemUtility.SanitizeAbsolutePath("node_modules/x/"));
            Assert.Equal($"src{s}a.dll", FileSystemUtility.SanitizeRepoRelativePath("./src\\a.dll"));
            Assert.Equal($"src{s}a.cs", FileSystemUtility.GetRelativePath($"{s}b", $"{s}b{s}src{s}a.cs"));
            // A path that is already relative comes back unchanged, keeping its forward slash.
            Assert.Equal("src/a.cs", FileSystemUtility.GetRelativePath($"{s}b", "src/a.cs"));
            Assert.True("a/b".IsRelativePath());
            Assert.False(FileSystemUtility.IsRelativePath(Path.GetTempPath()));
        }

        [Fact]
        public void FastScanReportsFilesAndFoldersRelativeToRoot()
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(root, "a", "b"));
            File.WriteAllText(Path.Combine(root, "a", "b", "c.txt"), "x");

            var found = new System.Collections.Generic.List<string>();
            // Backslashes are replaced with forward slashes so the expected list is the same on
            // every platform.
            FileSystemUtility.FastScan(root, item => found.Add((item.IsFolder ? "d:" : "f:") + item.RelativePath.Replace('\\', '/')));
            // Deleted before the assertions so a failing assertion leaves no folder behind; the
            // last assertion checks the deletion itself.
            FileSystemUtility.DeleteDirectoryReliable(root);

            Assert.Equal(new[] { "d:a", "d:a/b", "f:a/b/c.txt" }, found.ToArray());
            Assert.False(Directory.Exists(root));
        }
    }
}
