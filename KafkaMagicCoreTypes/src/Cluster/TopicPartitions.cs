/*
 * A topic name with each partition's low offset and exclusive high offset.
 */
namespace KafkaMagic.Core.Types.Cluster;

/// <summary>
/// for each partition in topic
/// </summary>
public class TopicPartitions
{
    public string Topic { get; set; }
    public List<PartitionOffsets> Partitions { get; set; }
}

/// <summary>
/// Unlike PartitionOffsetsRequest, both offsets here are required values.
/// </summary>
public class PartitionOffsets
{
    public int PartitionId { get; set; }
    
    public long OffsetLow { get; set; }
    
    public long OffsetHighExcl { get; set; }
}
