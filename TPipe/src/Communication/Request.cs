/*
 * Holds a request that Json.NET maps to the keys id, action and data. Every constructor chains to
 * the parameterless one, so Extras starts as an empty dictionary whichever is used.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TPipe.Communication
{
    public class Request
    {
        [JsonProperty(PropertyName = "id")]
        public String Id { get; set; }

        [JsonProperty(PropertyName = "action")]
        public String Action { get; set; }

        [JsonProperty(PropertyName = "data")]
        public Dictionary<String, Object> Extras { get; protected set; }

        public Request()
        {
            Extras = new Dictionary<String, Object>();
        }

        public Request(String id) : this()
        {
            Id = id;
        }

        public Request(String id, String action) : this(id)
        {
            Action = action;
        }

        public Object GetExtra(String key, Object defaultValue = null)
        {
            if (Extras.ContainsKey(key))
            {
                return Extras[key];
            }

            return defaultValue;
        }

        /// <summary>
        /// Adds the key or overwrites its value; a null key throws from the dictionary.
        /// </summary>
        public void PutExtra(String key, Object value)
        {
            Extras[key] = value;
        }
    }
}
