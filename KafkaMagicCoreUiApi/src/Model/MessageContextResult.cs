/*
 * Holds one Kafka message with its context, shaped for JSON. Each JsonProperty attribute fixes the
 * JSON name to the current property name, so renaming a C# property leaves the serialized field
 * names unchanged.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace KafkaMagic.Core.UiApi.Model
{
    public class MessageContextResult
    {
        [JsonProperty("Timestamp")]
        public DateTimeOffset Timestamp { get; set; }

        [JsonProperty("Topic")]
        public string Topic { get; set; }

        [JsonProperty("Partition")]
        public int Partition { get; set; }

        [JsonProperty("Offset")]
        public long Offset { get; set; }

        [JsonProperty("SchemaId")]
        public int? SchemaId { get; set; }

        [JsonProperty("SchemaType")]
        public string SchemaType { get; set; }

        [JsonProperty("Key")]
        public long[] Key { get; set; }

        [JsonProperty("Headers")]
        public IDictionary<string, string> Headers { get; set; }

        [JsonProperty("Message")]
        public object Message { get; set; }
    }

    /// <summary>
    /// Serializes all of the base fields plus an Error string.
    /// </summary>
    public class MessageContextErrorResult : MessageContextResult
    {
        [JsonProperty("Error")]
        public string Error { get; set; }
    }
}
