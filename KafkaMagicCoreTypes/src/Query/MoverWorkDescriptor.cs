/*
 * Query work that also carries copy settings: target cluster, topic and schema, compression, a
 * test-only flag and an exact-bytes flag. It inherits run and cancel handling from
 * QueryWorkDescriptor.
 */
namespace KafkaMagic.Core.Types.Query;

public class MoverWorkDescriptor : QueryWorkDescriptor
{
    public bool TestOnly { get; set; }

    public string? TargetClusterId { get; set; }
    
    public string? TargetTopic { get; set; }
    
    public TargetSchemaType UseTargetSchema { get; set; }
    
    public string? TargetSubject { get; set; }
    
    public int? TargetId { get; set; }
    
    public int SubjectNameStrategy { get; set; }
    
    public CompressionType CompressionType { get; set; }
    
    public int? CompressionLevel { get; set; }
    
    public bool CopyExactBytes { get; set; }

}
