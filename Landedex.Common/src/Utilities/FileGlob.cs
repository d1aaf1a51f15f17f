using System.Text;
using System.Text.RegularExpressions;

namespace Landedex.Utilities
{
    /// <summary>
    /// A file pattern matched against paths relative to a folder: "*" stands for any characters
    /// within one path segment, "?" for one character and "**" for any number of segments. Both
    /// kinds of slash are the same separator, and case is ignored.
    /// </summary>
    public class FileGlob
    {
        private readonly Regex _regex;

        public FileGlob(string pattern)
        {
            var normalized = (pattern ?? "").Replace('\\', '/').Trim('/');
            var regex = new StringBuilder("^");
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                if (c == '*' && i + 1 < normalized.Length && normalized[i + 1] == '*')
                {
                    i++;
                    if (i + 1 < normalized.Length && normalized[i + 1] == '/')
                    {
                        // "**/" matches no folder or any number of folders.
                        i++;
                        regex.Append("(?:.*/)?");
                    }
                    else
                    {
                        regex.Append(".*");
                    }
                }
                else if (c == '*')
                {
                    regex.Append("[^/]*");
                }
                else if (c == '?')
                {
                    regex.Append("[^/]");
                }
                else
                {
                    regex.Append(Regex.Escape(c.ToString()));
                }
            }
            regex.Append('$');
            _regex = new Regex(regex.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        public bool IsMatch(string relativePath)
        {
            return relativePath != null && _regex.IsMatch(relativePath.Replace('\\', '/').Trim('/'));
        }
    }
}
