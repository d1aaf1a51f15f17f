using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Landedex.Utilities
{
    /// <summary>
    /// A hosts file: lines of an address and host names. Lines it does not change are written
    /// back as they were, comments included.
    /// </summary>
    public class HostsFile
    {
        private readonly string _path;
        private readonly List<string> _lines;

        public HostsFile(string path)
        {
            _path = path;
            _lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        }

        /// <summary>
        /// The address of the host, or null when no line names it.
        /// </summary>
        public string Get(string host)
        {
            var index = FindLine(host);
            return index == -1 ? null : Fields(_lines[index])[0];
        }

        public void Add(string host, string ip)
        {
            _lines.Add($"{ip} {host}");
        }

        public void Update(string host, string ip)
        {
            var index = FindLine(host);
            if (index == -1)
            {
                Add(host, ip);
                return;
            }

            // Other names on the same line keep the old address.
            var fields = Fields(_lines[index]);
            var others = fields.Skip(1).Where(h => !h.Equals(host, StringComparison.OrdinalIgnoreCase)).ToList();
            _lines[index] = others.Count > 0 ? $"{fields[0]} {string.Join(" ", others)}" : $"{ip} {host}";
            if (others.Count > 0)
            {
                _lines.Add($"{ip} {host}");
            }
        }

        public void Save()
        {
            File.WriteAllLines(_path, _lines);
        }

        private int FindLine(string host)
        {
            return _lines.FindIndex(l => Fields(l).Skip(1).Any(h => h.Equals(host, StringComparison.OrdinalIgnoreCase)));
        }

        private static string[] Fields(string line)
        {
            var content = line.Split('#')[0];
            return Regex.Split(content.Trim(), @"\s+").Where(f => f.Length > 0).ToArray();
        }
    }
}
