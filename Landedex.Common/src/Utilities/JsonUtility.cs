using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Landedex.Utilities
{
    public static class JsonUtility
    {
        /// <summary>
        /// Serializes with camel-cased property names by default, the casing the server's hub
        /// protocol uses; pass false to keep the names as declared. Dictionary keys always stay as
        /// they are, since they are data (variable names, for one).
        /// </summary>
        public static string Serialize(object value, bool camelCase = true)
        {
            var settings = new JsonSerializerSettings();
            if (camelCase)
            {
                settings.ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() };
            }
            return JsonConvert.SerializeObject(value, settings);
        }
    }
}
