/*
 * Partition entry with its id, its leader, and integer arrays of replicas and in-sync replicas.
 */
namespace KafkaMagic.Core.Types.Cluster;

public class ClusterPartitionMetadata
{
    public int PartitionId { get; set; }
    
    public int Leader { get; set; }
    
    public int[] Replicas { get; set; }
    
    public int[] InSyncReplicas { get; set; }
}
