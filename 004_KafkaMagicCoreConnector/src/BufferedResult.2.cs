using Confluent.Kafka;
using KafkaMagic.Core.Connector.Interfaces;
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.Types.Query;
namespace KafkaMagic.Core.Connector
{
    /// <summary>
    /// Holds one consumed message together with the consumer, filter and partition it came from.
    /// </summary>
    internal class BufferedResult<T>
    {
        public IConsumer<byte[], T> Consumer { get; set; }
        public IMessageFilter Filter { get; set; }
        public ConsumeResult<byte[], T> Result { get; set; }
        public int PartitionId { get; set; } 
    }

}
