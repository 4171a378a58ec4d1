/*
 * Cluster snapshot with a broker list and a topic list; both stay null until assigned.
 */
namespace KafkaMagic.Core.Types.Cluster;

public class ClusterMetadata
{
    public List<ClusterBrokerMetadata> Brokers { get; set; }
    
    public List<ClusterTopicMetadata> Topics { get; set; }
}
