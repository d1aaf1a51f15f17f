using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Landedex.Utilities
{
    public static class StringExtensions
    {
        private const string RANDOM_STRING_CHARS = "abcdefghijklmnopqrstuvwxyz0123456789";
        // No quote, dollar or backquote: passwords are put inside double-quoted bash strings.
        private const string PASSWORD_SPECIAL_CHARS = "!#%*+-=?@^_";

        private static readonly Regex EnvironmentVariableReference = new Regex(@"\$\(([^)]+)\)", RegexOptions.Compiled);
        private static readonly Regex Placeholder = new Regex(@"\{([^{}]+)\}", RegexOptions.Compiled);

        /// <summary>
        /// Lower-cases the first letter only, so "Warning" becomes "warning".
        /// </summary>
        public static string Camelize(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return char.ToLowerInvariant(value[0]) + value.Substring(1);
        }

        /// <summary>
        /// Lower-case letters and digits only, so the result is safe in file and host names.
        /// </summary>
        public static string GenerateRandomString(int length)
        {
            return new string(Enumerable.Range(0, length).Select(i => RANDOM_STRING_CHARS[RandomNumberGenerator.GetInt32(RANDOM_STRING_CHARS.Length)]).ToArray());
        }

        /// <summary>
        /// Always holds an upper-case letter, a lower-case letter, a digit and a special character,
        /// which meets the Windows complexity rules.
        /// </summary>
        public static string GenerateRandomPassword(int length)
        {
            var groups = new[] { "ABCDEFGHIJKLMNOPQRSTUVWXYZ", "abcdefghijklmnopqrstuvwxyz", "0123456789", PASSWORD_SPECIAL_CHARS };
            var all = string.Concat(groups);
            var chars = groups.Select(g => g[RandomNumberGenerator.GetInt32(g.Length)])
                .Concat(Enumerable.Range(0, Math.Max(0, length - groups.Length)).Select(i => all[RandomNumberGenerator.GetInt32(all.Length)]))
                .OrderBy(c => RandomNumberGenerator.GetInt32(int.MaxValue))
                .ToArray();
            return new string(chars);
        }

        /// <summary>
        /// Replaces each $(NAME) with the variable's value; a name with a null value gives an empty
        /// string. Names not in the dictionary are left as written, so a later pass can resolve
        /// them. Names are matched exactly first, then ignoring case.
        /// </summary>
        public static string SubstituteEnvironmentVariables(this string value, IDictionary<string, string> variables)
        {
            if (string.IsNullOrEmpty(value) || variables == null)
            {
                return value;
            }

            return EnvironmentVariableReference.Replace(value, m =>
            {
                var name = m.Groups[1].Value;
                if (variables.TryGetValue(name, out string found))
                {
                    return found ?? "";
                }

                var key = variables.Keys.FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
                return key != null ? variables[key] ?? "" : m.Value;
            });
        }

        /// <summary>
        /// Replaces {name} placeholders such as {version}, {build} and {branch} from the
        /// dictionary, which decides how names are compared. Unknown placeholders stay.
        /// </summary>
        public static string Substitute(this string value, IDictionary<string, string> substitutes)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return Placeholder.Replace(value, m => substitutes.TryGetValue(m.Groups[1].Value, out string found) ? found ?? "" : m.Value);
        }

        /// <summary>
        /// A pattern written as /regex/ is matched as a regular expression; any other pattern must
        /// equal the value. Both ignore case, as branch and variable filters do.
        /// </summary>
        public static bool IsMatchRegexOrString(this string value, string pattern)
        {
            if (value == null || pattern == null)
            {
                return false;
            }

            if (pattern.Length > 1 && pattern.StartsWith("/") && pattern.EndsWith("/"))
            {
                return Regex.IsMatch(value, pattern.Substring(1, pattern.Length - 2), RegexOptions.IgnoreCase);
            }

            return value.Equals(pattern, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A SHA-1 hash of the UTF-8 text in lower-case hex. Every hash has the same length, so none
        /// is the prefix of another.
        /// </summary>
        public static string ComputeHash(this string value)
        {
            return SHA1.HashData(Encoding.UTF8.GetBytes(value ?? "")).ByteArrayToString();
        }

        public static string ByteArrayToString(this byte[] bytes)
        {
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
    }
}
