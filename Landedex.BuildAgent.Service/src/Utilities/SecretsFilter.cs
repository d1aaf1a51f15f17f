using System.Collections.Generic;
using System.Linq;

namespace Landedex.BuildAgent.Utilities
{
    /// <summary>
    /// Masks the job's secret values in console text. Text is filtered as it comes, so the end of
    /// a piece that could be the start of a secret is held back until the next piece shows
    /// whether it is; filtering "" gives back what was held.
    /// </summary>
    public class SecretsFilter
    {
        public const string MASK = "[secure]";

        private readonly List<string> _secrets;
        private string _held = "";

        public SecretsFilter(List<string> secrets)
        {
            _secrets = secrets.Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderByDescending(s => s.Length).ToList();
        }

        public string Filter(string text)
        {
            var value = _held + (text ?? "");
            _held = "";
            if (_secrets.Count == 0)
            {
                return value;
            }

            foreach (var secret in _secrets)
            {
                value = value.Replace(secret, MASK);
            }

            if (text == "")
            {
                return value;
            }

            // The longest ending that starts some secret waits for the next piece.
            for (int length = System.Math.Min(value.Length, _secrets[0].Length - 1); length > 0; length--)
            {
                var ending = value.Substring(value.Length - length);
                if (_secrets.Any(s => s.StartsWith(ending)))
                {
                    _held = ending;
                    return value.Substring(0, value.Length - length);
                }
            }

            return value;
        }
    }
}
