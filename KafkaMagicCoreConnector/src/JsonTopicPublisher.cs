/*
 * Sends JSON strings as message values to a single Kafka topic, through one Confluent producer
 * built at construction from the cluster configuration and the chosen compression type and level.
 * Each publish wraps the string, an optional byte-array key and converted headers into a message,
 * then returns the producer's delivery task without awaiting it. Disposing releases the producer,
 * so publishing should stop before disposal.
 */
using Confluent.Kafka;
using KafkaMagic.Core.Connector.Interfaces;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types.Query;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace KafkaMagic.Core.Connector
{
    public class JsonTopicPublisher : 
        ITopicPublisher<string>, IDisposable
    {
        /// <summary>
        /// Keys are raw bytes passed through as given, and values are the JSON text itself.
        /// </summary>
        private IProducer<byte[], string> _producer;
        private string _topic;

        public JsonTopicPublisher(KafkaClusterConfiguration config, string topic, KafkaMagic.Core.Types.Query.CompressionType producerCompressionType, int? producerCompressionLevel)
        {
            _topic = topic;
            var producerConfig = config.ToProducerConfiguration(producerCompressionType, producerCompressionLevel);

            _producer = new ProducerBuilder<byte[], string>(producerConfig)
                    .Build();
        }

        public Task PublishAsync(string messageJson, byte[] key = null, IEnumerable<MessageHeader> messageHeaders = null, int? partitionId = null, Confluent.SchemaRegistry.RegisteredSchema schema = null, SubjectNameStrategyEx subjectNameStrategy = SubjectNameStrategyEx.Topic)
        {
            // With a partition id, for example 2, the message goes to partition 2 of the topic;
            // without one, the producer's partitioner chooses the partition.
            if (partitionId != null)
            {
                TopicPartition topicPartition = new TopicPartition(_topic, new Partition((int)partitionId));
                return _producer.ProduceAsync(topicPartition, new Message<byte[], string>
                {
                    Value = messageJson
                    ,Key = key
                    ,Headers = messageHeaders.ConvertToKafkaHeaders()
                });
            }
            else
            {
                return _producer.ProduceAsync(_topic, new Message<byte[], string>
                {
                    Value = messageJson
                    ,Key = key
                    ,Headers = messageHeaders.ConvertToKafkaHeaders()
                });
            }
        }


        #region IDisposible impl

        private bool disposedValue = false;
        /// <summary>
        /// The flag makes repeated calls do nothing, and the producer is released only when
        /// disposing is true.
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
            Dispose(true);
        }
        #endregion IDisposible impl
    }

}
