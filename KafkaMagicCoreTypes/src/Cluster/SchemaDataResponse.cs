/*
 * Data shapes for schema registry exchanges. The response carries subject, version, id, type,
 * schema text, references and compatibility. The file also holds a reference entry, a metadata
 * request, and a short response with only subject, version and id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace KafkaMagic.Core.Types.Cluster;

public class SchemaDataResponse
{
    public string Subject { get; set; }
    
    public int? Version { get; set; }
    
    public int? Id { get; set; }
    
    public string SchemaType { get; set; }
    
    /// <summary>
    /// JSON format
    /// </summary>
    public string Schema { get; set; }
    
    public List<SchemaRefData>? ReferencedSchemas { get; set; }
    
    /// <summary>
    /// Newtonsoft reads and writes this enum as its member name rather than as its number.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public SchemaCompatibility Compatibility { get; set; }
}

/// <summary>
/// One referenced schema, identified by subject, name and an optional version.
/// </summary>
public class SchemaRefData
{
    public string Subject { get; set; }
    public string Name { get; set; }
    public int? Version { get; set; }
}

public class SchemaMetadataRequest
{
    public string? ClusterId { get; set; }
    
    public string? Subject { get; set; }
    
    public int? Version { get; set; }
    
    public int? Id { get; set; }
    
    /// <summary>
    /// NOT JSON FORMAT. JSON-Encoded Avro schema
    /// </summary>
    public string Schema { get; set; }
    
    /// <summary>
    /// AVRO
    /// </summary>
    public string? SchemaType { get; set; }
    
    /// <summary>
    /// The response uses an enum for compatibility, but here it stays a free string.
    /// </summary>
    public string? Compatibility { get; set; }

}

public class SchemaMetadataResponse
{
    public string Subject { get; set; }
    
    public int? Version { get; set; }
    
    public int? Id { get; set; }
}
