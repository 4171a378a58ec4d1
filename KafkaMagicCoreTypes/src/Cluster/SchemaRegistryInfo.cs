/*
 * Registry URL plus an optional string-to-string map of schemas.
 */
using Newtonsoft.Json;

namespace KafkaMagic.Core.Types.Cluster;

public class SchemaRegistryInfo
{
    public string? SchemaRegistryUrl { get; set; }

    public Dictionary<string, string>? Schemas { get; set; }
}
