/*
 * A request body holding one compatibility level, which Newtonsoft.Json writes as the enum member
 * name under "compatibility".
 */
using KafkaMagic.Core.Types.Cluster;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace KafkaMagic.Core.Connector.SchemaClient
{
    public class CompatibilityRequest
    {
        [JsonProperty("compatibility")]
        [JsonConverter(typeof(StringEnumConverter))]
        public SchemaCompatibility CompatibilityLevel { get; set; }
    }
}
