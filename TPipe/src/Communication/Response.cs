/*
 * Holds a response that Json.NET maps to the keys id, status, message and data. Each constructor
 * chains down to the parameterless one, which first sets an empty Extras, an empty Message and
 * ResponseStatus.Ok. Later constructors overwrite only the values they are given.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TPipe.Communication
{
    public class Response
    {
        [JsonProperty(PropertyName = "id")]
        public String Id { get; set; }

        [JsonProperty(PropertyName = "status")]
        public String Status { get; set; }

        [JsonProperty(PropertyName = "message")]
        public String Message { get; set; }

        [JsonProperty(PropertyName = "data")]
        public Dictionary<String, Object> Extras { get; protected set; }

        public Response()
        {
            Extras = new Dictionary<String, Object>();
            Message = "";
            Status = ResponseStatus.Ok;
        }

        public Response(String id) : this()
        {
            Id = id;
        }

        public Response(String id, String status) : this(id)
        {
            Status = status;
        }

        public Response(String id, String status, String message) : this(id, status)
        {
            Message = message;
        }

        /// <summary>
        /// Returns defaultValue only when the key is absent; a key stored with null returns null, a
        /// case that ContainsExtra tells apart.
        /// </summary>
        public Object GetExtra(String key, Object defaultValue = null)
        {
            if (Extras.ContainsKey(key))
            {
                return Extras[key];
            }

            return defaultValue;
        }

        public void PutExtra(String key, Object value)
        {
            Extras[key] = value;
        }

        public bool ContainsExtra(String key)
        {
            return Extras.ContainsKey(key);
        }
    }
}
