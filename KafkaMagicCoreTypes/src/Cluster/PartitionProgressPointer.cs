/*
 * Progress snapshot for one partition: total, processed and found counts, plus an optional current
 * offset and timestamp.
 */
namespace KafkaMagic.Core.Types.Cluster;

public class PartitionProgressPointer
{
    public long Total { get; set; }
    public long Processed { get; set; }
    public long Found { get; set; }
    public int? PartitionId { get; set; }
    public long? Offset { get; set; }
    public DateTimeOffset? Timestamp { get; set; }
}
