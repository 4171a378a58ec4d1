namespace KafkaMagic.Core.Types.Cluster;

/// <summary>
/// for each partition in topic
/// </summary>
public class PartitionOffsetsRequest
{
    /// <summary>
    /// Null bounds are left open; the upper bound is exclusive.
    /// </summary>
    public int PartitionId { get; set; }
    
    public long? OffsetLow { get; set; }
    
    public long? OffsetHighExcl { get; set; }
}
