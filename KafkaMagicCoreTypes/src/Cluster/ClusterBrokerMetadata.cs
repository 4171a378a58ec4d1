/*
 * Plain data holder for one broker's id, host and port.
 */
namespace KafkaMagic.Core.Types.Cluster;

public class ClusterBrokerMetadata
{
    public int BrokerId { get; set; }
    public string Host { get; set; }
    public int Port { get; set; }
}
