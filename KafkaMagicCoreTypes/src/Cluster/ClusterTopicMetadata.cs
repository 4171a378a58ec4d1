/*
 * Topic entry with its name, its partition list and an IsAvro flag.
 */
namespace KafkaMagic.Core.Types.Cluster;

public class ClusterTopicMetadata
{
    public string Topic { get; set; }
    
    public List<ClusterPartitionMetadata> Partitions { get; set; }
    
    public bool IsAvro { get; set; }
}
