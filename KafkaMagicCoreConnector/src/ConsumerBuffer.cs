/*
 * Plain holders of per-consumer search state: a Confluent.Kafka consumer with its message filter,
 * search boundaries, end-of-data flag and a list of consumed results. The non-generic holder keeps
 * raw byte values and optional inclusive start and end offsets; the generic one keeps values typed
 * as T.
 */
using Confluent.Kafka;
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.Types.Query;

namespace KafkaMagic.Core.Connector;

internal class ConsumerBuffer
{
    public IConsumer<byte[], byte[]> Consumer { get; set; }
    public IMessageFilter Filter { get; set; }
    public SearchBoundaries SearchBoundaries { get; set; }
    public bool Eof { get; set; } = false;
    public long? StartOffsetIncl { get; set; }
    public long? EndOffsetIncl { get; set; }
    /// <summary>
    /// Starts as an empty list, so results can be appended without a null check.
    /// </summary>
    public List<ConsumeResult<byte[], byte[]>> ResultsBuffer { get; set; } = new List<ConsumeResult<byte[], byte[]>>();
}

internal class ConsumerBuffer<T>
{
    public IConsumer<byte[], T> Consumer { get; set; }
    public IMessageFilter Filter { get; set; }
    public SearchBoundaries SearchBoundaries { get; set; }
    public List<ConsumeResult<byte[], T>> ResultsBuffer { get; set; } = new List<ConsumeResult<byte[], T>>();
    public bool Eof { get; set; }
}
