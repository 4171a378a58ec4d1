/*
 * Short list entry for a cluster: id, name, bootstrap servers and registry URL.
 */
namespace KafkaMagic.Core.Types;

public class KafkaClusterConfigItem
{
    public string? ClusterId { get; set; }
    public string ClusterName { get; set; }
    public string? BootstrapServers { get; set; }
    public string? SchemaRegistryUrl { get; set; }
}
