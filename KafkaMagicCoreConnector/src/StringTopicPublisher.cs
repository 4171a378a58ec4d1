/*
 * Sends plain string messages to one Kafka topic with no schema handling. The constructor builds a
 * producer with byte-array keys and string values from the cluster configuration and the
 * compression settings. PublishAsync sends each message, and Dispose releases the producer.
 */
using Confluent.Kafka;
using KafkaMagic.Core.Connector.Interfaces;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types.Query;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CompressionType = KafkaMagic.Core.Types.Query.CompressionType;

namespace KafkaMagic.Core.Connector
{
    public class StringTopicPublisher : ITopicPublisher<string>
    {
		private IProducer<byte[], string> _producer;
		private string _topic;

		public StringTopicPublisher(
            KafkaClusterConfiguration config,
            string topic, 
            CompressionType producerCompressionType,
            int? producerCompressionLevel)
		{
			_topic = topic;
			var producerConfiguration = config.ToProducerConfiguration(producerCompressionType, producerCompressionLevel);
			_producer = new ProducerBuilder<byte[], string>(producerConfiguration).Build();
		}

        /// <summary>
        /// The schema and subjectNameStrategy parameters are ignored. The text is sent as it is,
        /// and the producer's default string serializer encodes it.
        /// </summary>
        public async Task PublishAsync(string messageJson, 
            byte[] key = null, 
            IEnumerable<MessageHeader> messageHeaders = null, 
            int? partitionId = null,
            Confluent.SchemaRegistry.RegisteredSchema schema = null,
            SubjectNameStrategyEx subjectNameStrategy = SubjectNameStrategyEx.Topic)
        {
            // A given partition bypasses the producer's partitioner. Without one, the producer
            // chooses the partition.
            if (partitionId != null)
            {
                TopicPartition partition = new TopicPartition(_topic, new Partition(partitionId.Value));
                await _producer.ProduceAsync(partition, new Message<byte[], string>
                {
                    Value = messageJson,
                    Key = key,
                    Headers = messageHeaders.ConvertToKafkaHeaders()
                });
            }
            else
            {
                await _producer.ProduceAsync(_topic, new Message<byte[], string>
                {
                    Value = messageJson,
                    Key = key,
                    Headers = messageHeaders.ConvertToKafkaHeaders()
                });
            }
        }

		#region IDisposable Support

		/// <summary>
		/// Makes repeated Dispose calls dispose the producer only once.
		/// </summary>
		private bool disposedValue = false;

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				// The producer is released only on explicit disposal, when disposing is true.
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

		#endregion
	}
}
