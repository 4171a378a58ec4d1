/*
 * Publishes JSON messages to one Kafka topic as Avro. PublishAsync builds a record or primitive
 * from the JSON with the registered schema's text, picks the matching CLR type, and hands it to
 * PublishMessage. With the Null strategy the value is turned into bytes by Serialize with the
 * schema id and sent through a plain byte[] producer. With any other strategy a producer holding a
 * Confluent AvroSerializer encodes it through the schema registry client. Producers are built
 * lazily on first use of each type and strategy, kept in a shared concurrent pool, and disposed
 * with the publisher.
 */
using Avro.Generic;
using Confluent.Kafka;
using Confluent.SchemaRegistry;
using Confluent.SchemaRegistry.Serdes;
using KafkaMagic.Core.Connector.Interfaces;
using KafkaMagic.Core.Connector.SchemaClient;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types.Query;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using CompressionType = KafkaMagic.Core.Types.Query.CompressionType;

namespace KafkaMagic.Core.Connector
{
    public partial class AvroTopicPublisher :  ITopicPublisher<string>, IDisposable
    {
        private readonly string _topic;
        private readonly ISchemaRegistryClient _schemaRegistryClient;
        /// <summary>
        /// Read when a serializer is built, to take the schema registry's AutoRegisterSchemas flag.
        /// </summary>
        private readonly KafkaClusterConfiguration _config;
        /// <summary>
        /// Producer settings, compression included, built once and reused by every producer in the
        /// pool.
        /// </summary>
        private readonly IEnumerable<KeyValuePair<string, string>> _prConfig;
        /// <summary>
        /// Holds one producer per CLR value type and subject name strategy, shared across calls;
        /// entries are disposed with the publisher.
        /// </summary>
        private readonly ConcurrentDictionary<(Type, SubjectNameStrategyEx), object> _producerPool = new ConcurrentDictionary<(Type, SubjectNameStrategyEx), object>();

        /// <summary>
        /// No producer is created here; the first publish of each value type and strategy creates
        /// one.
        /// </summary>
        public AvroTopicPublisher(KafkaClusterConfiguration config, string topic, CompressionType producerCompressionType, int? producerCompressionLevel)
        {
            _config = config;
            var srConfig = config.ToSchemaRegistryConfig();
            _topic = topic;
            _schemaRegistryClient = DoubleCachedSchemaRegistryClient.GetClient(srConfig);
            _prConfig = config.ToProducerConfiguration(producerCompressionType, producerCompressionLevel);
        }

        public async Task PublishAsync(string messageJson, byte[] key = null, IEnumerable<MessageHeader> messageHeaders = null, int? partitionId = null, RegisteredSchema schema = null, SubjectNameStrategyEx subjectNameStrategy = SubjectNameStrategyEx.Null)
        {
            // The schema supplies both the Avro text used to build the value and the id passed on
            // to PublishMessage.
            var objRecord = AvroRecordBuilder.BuildGenericRecord(messageJson, schema.SchemaString);
            // The pattern match fixes T for PublishMessage, so each CLR value type gets its own
            // producer and AvroSerializer<T>. Any other result ends in ApplicationException.
            if (objRecord is GenericRecord genericRecord)
            {
                await PublishMessage(genericRecord, schema.Id, key, messageHeaders, partitionId, subjectNameStrategy);
            }
            else if (objRecord is bool boolValue)
            {
                await PublishMessage(boolValue, schema.Id, key, messageHeaders, partitionId, subjectNameStrategy);
            }
            else if (objRecord is int intValue)
            {
                await PublishMessage(intValue, schema.Id, key, messageHeaders, partitionId, subjectNameStrategy);
            }
            else if (objRecord is long longValue)
            {
                await PublishMessage(longValue, schema.Id, key, messageHeaders, partitionId, subjectNameStrategy);
            }
            else if (objRecord is float floatValue)
            {
                await PublishMessage(floatValue, schema.Id, key, messageHeaders, partitionId, subjectNameStrategy);
            }
            else if (objRecord is double doubleValue)
            {
                await PublishMessage(doubleValue, schema.Id, key, messageHeaders, partitionId, subjectNameStrategy);
            }
            else if (objRecord is byte[] bytes)
            {
                await PublishMessage(bytes, schema.Id, key, messageHeaders, partitionId, subjectNameStrategy);
            }
            else if (objRecord is string str)
            {
                await PublishMessage(str, schema.Id, key, messageHeaders, partitionId, subjectNameStrategy);
            }
            else
            {
                throw new ApplicationException($"Type {objRecord.GetType().FullName} is unsupported.");
            }
        }

        /// <summary>
        /// Sends one value either pre-serialized as bytes or typed for the pooled serializer,
        /// depending on the strategy.
        /// </summary>
        private async Task PublishMessage<T>(T record, int schemaId, byte[] key, IEnumerable<MessageHeader> messageHeaders, int? partitionId, SubjectNameStrategyEx subjectNameStrategy)
        {
            if (subjectNameStrategy == SubjectNameStrategyEx.Null)
            {
                // For null value schema, producer must be of byte[] type.
                var producer = GetTypeProducer<byte[]>(subjectNameStrategy);
                // The bytes from Serialize are sent as they are, with no value serializer on this
                // producer.
                var bytes = Serialize(record, schemaId);
                var message = new Message<byte[], byte[]>
                {
                    Value = bytes,
                    Key = key,
                    Headers = messageHeaders.ConvertToKafkaHeaders(),
                };

                // A given partition id targets that partition; otherwise the producer's
                // partitioner chooses one, from the key when a key is set.
                if (partitionId != null)
                {
                    var tp = new TopicPartition(_topic, new Partition(partitionId.Value));
                    await producer.ProduceAsync(tp, message);
                }
                else
                {
                    await producer.ProduceAsync(_topic, message);
                }
            }
            else
            {
                // Here ProduceAsync runs the AvroSerializer, which resolves the schema subject
                // through the registry by the chosen strategy.
                var producer = GetTypeProducer<T>(subjectNameStrategy);
                var message = new Message<byte[], T>
                {
                    Value = record,
                    Key = key,
                    Headers = messageHeaders.ConvertToKafkaHeaders()
                };

                if (partitionId != null)
                {
                    var tp = new TopicPartition(_topic, new Partition(partitionId.Value));
                    await producer.ProduceAsync(tp, message);
                }
                else
                {
                    await producer.ProduceAsync(_topic, message);
                }
            }
        }

        /// <summary>
        /// Producers are keyed by type and strategy, so a raw byte[] producer of the Null strategy
        /// and a serializing one of another strategy are kept apart.
        /// </summary>
        private IProducer<byte[],T> GetTypeProducer<T>(SubjectNameStrategyEx subjectNameStrategy)
        {
            // The tuple key separates, for example, a string producer of the Topic strategy from
            // one of the Record strategy.
            var poolKey = (typeof(T), subjectNameStrategy);
            if (_producerPool.TryGetValue(poolKey, out var typeProducer))
            {
                return (IProducer<byte[], T>)typeProducer;
            }

            // Only this combination gets a producer without an Avro serializer; byte[] values then
            // pass through unchanged.
            if (typeof(T) == typeof(byte[]) && subjectNameStrategy == SubjectNameStrategyEx.Null)
            {
                // For null value schema, skip serializer setup.
                IProducer<byte[], byte[]> producer = new ProducerBuilder<byte[], byte[]>(_prConfig).Build();
                // If two threads race, both build a producer and only one is stored; the other is
                // disposed and the stored one returned.
                if (!_producerPool.TryAdd(poolKey, producer))
                {
                    producer.Dispose();
                    // The indexer finds the entry because TryAdd fails only when the key already
                    // exists, and nothing removes entries.
                    return (IProducer<byte[], T>)_producerPool[poolKey];
                }
                return (IProducer<byte[], T>)producer;
            }

            var serializerConfig = new AvroSerializerConfig
            {
                AutoRegisterSchemas = _config.SchemaRegistry?.AutoRegisterSchemas == true,
                // Subject name strategy to use with schema registry (whether to use Topic name or Record type name).
                SubjectNameStrategy = (SubjectNameStrategy)subjectNameStrategy
            };

            IProducer<byte[], T> newProducer = new ProducerBuilder<byte[], T>(_prConfig)
            .SetValueSerializer(new AvroSerializer<T>(_schemaRegistryClient, serializerConfig)).Build();
            // Same race handling as above: the loser's producer is disposed and the stored one is
            // returned.
            if (!_producerPool.TryAdd(poolKey, newProducer))
            {
                newProducer.Dispose();
                return (IProducer<byte[], T>)_producerPool[poolKey];
            }

            return newProducer;
        }

        public void Dispose()
        {
            // The schema registry client is left alone: DoubleCachedSchemaRegistryClient manages
            // that instance. The pooled producers are this publisher's own.
            foreach (var producer in _producerPool.Values)
                ((IDisposable)producer).Dispose();
        }
    }
}
