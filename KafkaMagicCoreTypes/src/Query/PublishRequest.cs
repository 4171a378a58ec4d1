using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Config;

namespace KafkaMagic.Core.Types.Query;

/// <summary>
/// Settings shared by a batch of published messages.
/// </summary>
public class PublishRequest
{
    public string? Topic { get; set; }
    
    public int? PartitionId { get; set; }
    
    /// <summary>
    /// True to use Avro Schema
    /// </summary>
    public bool UseSchema { get; set; }
    
    /// <summary>
    /// When UseSchema is True.
    /// </summary>
    public string? SchemaSubject { get; set; }
    
    /// <summary>
    /// When UseSchema is True
    /// </summary>
    public int? SchemaId { get; set; }
    
    /// <summary>
    /// When UseSchema is True.
    /// </summary>
    public SubjectNameStrategyEx SubjectNameStrategy { get; set; }
    
    public CompressionType ProducerCompressionType { get; set; }
    
    public int? ProducerCompressionLevel { get; set; }
    
    public bool ValidateOnly { get; set; }
}

/// <summary>
/// A single message to publish; Partition, when set, is per message.
/// </summary>
public class PublishMessage
{
    public string MessageJson { get; set; }
    public byte[]? Key { get; set; }
    public IEnumerable<MessageHeader>? Headers { get; set; }
    public int? Partition { get; set; }
}
