/*
 * Thin wrappers over Newtonsoft.Json that use default settings, with serialized output always
 * indented.
 */
using Newtonsoft.Json;

namespace Synevan.Shared.Helper
{
    public static class JsonHelper
    {
        public static T Deserialize<T>(string txt)
        {
            return JsonConvert.DeserializeObject<T>(txt);
        }

        public static string Serialize<T>(T data)
        {
            return JsonConvert.SerializeObject(data, Formatting.Indented);
        }
    }
}
