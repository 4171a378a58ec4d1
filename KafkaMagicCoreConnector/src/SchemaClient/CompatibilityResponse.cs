/*
 * A response body read by Newtonsoft.Json that maps the "compatibilityLevel" string to a
 * SchemaCompatibility enum member.
 */
using KafkaMagic.Core.Types.Cluster;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace KafkaMagic.Core.Connector.SchemaClient
{
    public class CompatibilityResponse
    {
        [JsonProperty("compatibilityLevel")]
        [JsonConverter(typeof(StringEnumConverter))]
        public SchemaCompatibility CompatibilityLevel { get; set; }
    }
}
