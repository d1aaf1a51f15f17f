/*
 * Holds the single current BuildContext: Set replaces it, the getters read it and its environment
 * variables, and Save writes it to a file as JSON. Set and Save share one lock, so a save
 * serializes whichever context was current when it took the lock, while the getters read the field
 * without locking. Set must run before any getter, since they dereference the field directly.
 */
using System.IO;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class BuildContextService : IBuildContextService
    {
        BuildContext _context;
        object _contextLock = new object();
        public BuildContext GetBuildContext()
        {
            return _context;
        }

        public string GetEnvironmentVariable(string name)
        {
            // A missing name yields null instead of the dictionary indexer's KeyNotFoundException.
            if (!_context.EnvironmentVariables.ContainsKey(name))
                return null;

            return _context.EnvironmentVariables[name];
        }

        public string GetTweakEnvironmentVariable(string name, string defaultValue)
        {
            var value = _context.EnvironmentVariables.ContainsKey(name) ? _context.EnvironmentVariables[name] : null;
            // Unlike GetEnvironmentVariable, an empty value also falls back: a variable set to ""
            // with default "false" returns "false".
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            return value;
        }

        public void Save(string jsonFileName)
        {
            lock (_contextLock)
            {
                var json = JsonUtility.Serialize(_context, false);
                File.WriteAllText(jsonFileName, json);
            }
        }

        public void Set(BuildContext context)
        {
            lock (_contextLock)
            {
                _context = context;
            }
        }
    }
}
