/*
 * Wraps a Response under the JSON key "rsp" and converts it to and from text with Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace TPipe.Communication
{
    public class ResponseEnvelope
    {
        [JsonProperty(PropertyName = "rsp")]
        public Response Response { get; set; }

        public static Response deSerializeResponse(string aJson)
        {
            // Yields null when the JSON has no "rsp" field, since Response stays unset.
            return JsonConvert.DeserializeObject<ResponseEnvelope>(aJson)?.Response;
        }

        public static string serializeResponse(Response aResponse)
        {
            return JsonConvert.SerializeObject(new ResponseEnvelope() {  Response=aResponse});
        }
    }
}
