/*
 * JSON envelopes for a request and its response, with fixed lower-case property names set by
 * JsonProperty; Serialization<T> gives each its FromJson and ToJson.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Contract
{
    public class Request : Serialization<Request>
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("contract")]
        public string Contract { get; set; }

        [JsonProperty("command")]
        public string Command { get; set; }

        /// <summary>
        /// Payload is a string, so a nested object travels as JSON text inside the JSON.
        /// </summary>
        [JsonProperty("payload")]
        public string Payload { get; set; }
    }

    /// <summary>
    /// Result is the default, so a response with no type set ends its request.
    /// </summary>
    public enum ResponseType
    {
        Result = 0,
        Progress = 1
    }

    public class Response : Serialization<Response>
    {
        /// <summary>
        /// Without a string enum converter, Newtonsoft writes ResponseType as its number, 0 or 1.
        /// </summary>
        [JsonProperty("type")]
        public ResponseType Type { get; set; }

        [JsonProperty("percentage")]
        public int Percentage { get; set; }

        [JsonProperty("errorcode")]
        public int ErrorCode { get; set; }

        [JsonProperty("errordesc")]
        public string ErrorDesc { get; set; }

        [JsonProperty("payload")]
        public string Payload { get; set; }
    }
}
