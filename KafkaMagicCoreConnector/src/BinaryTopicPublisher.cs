/*
 * Publishes raw byte arrays to one Kafka topic through a single producer that is built in the
 * constructor and held until disposal. The schema and subject name strategy parameters are
 * accepted for the shared interface and play no part in sending.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Confluent.Kafka;
using Confluent.SchemaRegistry;
using KafkaMagic.Core.Connector.Interfaces;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types.Query;
using CompressionType = KafkaMagic.Core.Types.Query.CompressionType;

namespace KafkaMagic.Core.Connector
{
    public class BinaryTopicPublisher : ITopicPublisher<byte[]>, IDisposable
    {
        private IProducer<byte[], byte[]> _producer;
        private string _topic;
        private bool disposedValue;

        public BinaryTopicPublisher(string topic, KafkaClusterConfiguration config, CompressionType producerCompressionType, int? producerCompressionLevel)
        {
            _topic = topic;
            var configuration = config.ToProducerConfiguration(producerCompressionType, producerCompressionLevel);
            // No value or key serializer is set, so keys and values go out as the given bytes.
            _producer = new ProducerBuilder<byte[], byte[]>(configuration).Build();
        }

        /// <summary>
        /// The ProduceAsync task is returned unawaited, so delivery failures surface where the
        /// caller awaits it.
        /// </summary>
        public Task PublishAsync(byte[] data, byte[] key = null, IEnumerable<MessageHeader> messageHeaders = null, int? partitionId = null, RegisteredSchema schema = null, SubjectNameStrategyEx subjectNameStrategy = SubjectNameStrategyEx.Topic)
        {
            // A given partition id targets that partition; otherwise the producer's partitioner
            // chooses one.
            if (partitionId != null)
            {
                var tp = new TopicPartition(_topic, new Partition(partitionId.Value));
                return _producer.ProduceAsync(tp, new Message<byte[],byte[]>()
                {
                    Value = data,
                    Key = key,
                    Headers = messageHeaders.ConvertToKafkaHeaders()
                });
            }

            return _producer.ProduceAsync(_topic, new Message<byte[], byte[]>()
            {
                Value = data,
                Key = key,
                Headers = messageHeaders.ConvertToKafkaHeaders()
            });
        }

        /// <summary>
        /// The disposedValue flag makes repeated calls harmless; the producer is released only on
        /// the first call with disposing true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _producer?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
    }
}
