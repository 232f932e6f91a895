/*
 * Wraps a Request under the JSON key "req" and converts it to and from text with Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace TPipe.Communication
{
    public class RequestEnvelope
    {
        [JsonProperty(PropertyName = "req")]
        public Request Request { get; set; }

        public static Request deSerializeRequest(string aJson)
        {
            // The ?. returns null when the JSON text is the literal null.
            return JsonConvert.DeserializeObject<RequestEnvelope>(aJson)?.Request;
        }

        public static string serializeRequest(Request aRequest)
        {
            return JsonConvert.SerializeObject(new RequestEnvelope() {  Request= aRequest});
        }
    }
}
