using System.IO;
using System.IO.Hashing;
using System.Linq;

namespace Landedex.Utilities
{
    /// <summary>
    /// CRC-32 checksums of files, folders (every file below, with its path, in name order) and
    /// lists of paths, to tell whether a cached item or its dependencies changed.
    /// </summary>
    public class CRC32
    {
        public byte[] ComputeHash(string path)
        {
            return ComputeHash(new[] { path });
        }

        /// <summary>
        /// A missing file or folder throws FileNotFoundException.
        /// </summary>
        public byte[] ComputeHash(string[] paths)
        {
            var crc = new Crc32();
            foreach (var path in paths)
            {
                if (Directory.Exists(path))
                {
                    foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).OrderBy(f => f, System.StringComparer.Ordinal))
                    {
                        crc.Append(System.Text.Encoding.UTF8.GetBytes(Path.GetRelativePath(path, file)));
                        AppendFile(crc, file);
                    }
                }
                else
                {
                    AppendFile(crc, path);
                }
            }
            return crc.GetCurrentHash();
        }

        private static void AppendFile(Crc32 crc, string file)
        {
            using var stream = File.OpenRead(file);
            crc.Append(stream);
        }
    }
}
