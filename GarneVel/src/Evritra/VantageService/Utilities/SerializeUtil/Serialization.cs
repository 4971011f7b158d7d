/*
 * Generic JSON helpers over Newtonsoft.Json; the self-referencing constraint lets FromJson return
 * the derived type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    public abstract class Serialization<T> where T : Serialization<T>
    {
        public static T FromJson(string json) => JsonConvert.DeserializeObject<T>(json);

        public string ToJson() => JsonConvert.SerializeObject(this);

        public string ToIntentedJson() => JsonConvert.SerializeObject(this, Formatting.Indented);
    }

    public static class JsonUtil
    {
        /// <summary>
        /// Null or empty text is returned as is; text that is not JSON throws from JToken.Parse.
        /// </summary>
        public static string Prettify(string json) =>
            string.IsNullOrEmpty(json) ? json : JToken.Parse(json).ToString(Formatting.Indented);
    }
}
