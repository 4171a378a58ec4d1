/*
 * A topic name paired with a flag for Avro.
 */
namespace KafkaMagic.Core.Types.Cluster;

public class TopicMetadataInfo
{
    public string Topic { get; set; }
    public bool IsAvro { get; set; }
}
