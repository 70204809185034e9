using Newtonsoft.Json;

namespace GateKeeper.Common
{
    /// <summary>
    /// The JSON form used on the service's pipes.
    /// </summary>
    public static class JsonHelper
    {
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T Deserialize<T>(string json)
        {
            return string.IsNullOrEmpty(json) ? default(T) : JsonConvert.DeserializeObject<T>(json);
        }
    }
}
