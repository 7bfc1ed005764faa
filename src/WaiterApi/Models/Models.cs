/*
 * JSON shapes for a waiter check-in exchange: the request carries the scanned or typed value with
 * a waiter PIN, and the response carries an optional message plus the matched client, with
 * WaiterMessage omitted from the JSON when null.
 */
using Newtonsoft.Json;
using System;

namespace Get.Front.Plugins.EGift.WaiterApi.Models
{
    public class CheckinRequest
    {
        [JsonProperty("Value")]
        public string Value { get; set; }

        [JsonProperty("WaiterPin")]
        public string WaiterPin { get; set; }
    }

    public class CheckinResponse
    {
        [JsonProperty("WaiterMessage", NullValueHandling = NullValueHandling.Ignore)]
        public string WaiterMessage { get; set; }

        [JsonProperty("Client")]
        public Client Client { get; set; }
    }

    public class Client
    {
        [JsonProperty("Id")]
        public Guid Id { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("Comment")]
        public string Comment { get; set; }
    }
}
