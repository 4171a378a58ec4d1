/*
 * Holders that pair a consumed Kafka result with its consumer, a message filter and a partition
 * id: one for raw byte values and one generic over the value type. They carry no logic.
 */
using Confluent.Kafka;
using KafkaMagic.Core.Types.Interfaces;

namespace KafkaMagic.Core.Connector
{
    internal class BufferedResult
    {
        public IConsumer<byte[], byte[]> Consumer { get; set; }
        public IMessageFilter Filter { get; set; }
        public ConsumeResult<byte[], byte[]> Result { get; set; }
        public int PartitionId { get; set; }
    }

    internal class BufferedResult<T>
    {
        public IConsumer<byte[], T> Consumer { get; set; }
        public IMessageFilter Filter { get; set; }
        public ConsumeResult<byte[], T> Result { get; set; }
        public int PartitionId { get; set; } 
    }
}
