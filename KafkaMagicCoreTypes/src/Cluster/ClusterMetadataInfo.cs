/*
 * Cluster summary: bootstrap servers, an optional schema registry URL and a list of topic entries.
 */
namespace KafkaMagic.Core.Types.Cluster;

public class ClusterMetadataInfo
{
    public string BootstrapServers { get; set; }
    
    public string? SchemaRegistryUrl { get; set; }
    
    public List<TopicMetadataInfo> Topics { get; set; }
}
