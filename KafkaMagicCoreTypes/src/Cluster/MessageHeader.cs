/*
 * One header pair: a nullable string key and a nullable raw byte value.
 */
namespace KafkaMagic.Core.Types.Cluster;

public class MessageHeader
{
    public string? Key { get; set; }
    
    public byte[]? Value { get; set; }
}
