/*
 * Sends JSON strings to one Kafka topic as raw bytes in the Schema Registry framing: a magic byte,
 * then a four-byte schema id, then the UTF-8 JSON. The constructor builds a producer with
 * byte-array keys and values, plus a registry client, from the cluster configuration. PublishAsync
 * first checks the JSON against the supplied schema. It then takes the schema id either from the
 * registered schema itself or from a subject built from the naming strategy, and finally produces
 * the message. Dispose releases the producer.
 */
using Confluent.Kafka;
using Confluent.SchemaRegistry;
using KafkaMagic.Core.Connector.Interfaces;
using KafkaMagic.Core.Connector.SchemaClient;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types.Query;
using Newtonsoft.Json;
using NJsonSchema.Validation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CompressionType = KafkaMagic.Core.Types.Query.CompressionType;

namespace KafkaMagic.Core.Connector
{
    public class JsonSchemaTopicPublisher : ITopicPublisher<string>
    {
        private readonly string _topic;
        private readonly IProducer<byte[], byte[]> _producer;
        private readonly ISchemaRegistryClient _schemaRegistryClient;
        private readonly KafkaClusterConfiguration _config;
        /// <summary>
        /// One validator instance is kept for the publisher's lifetime and reused for every
        /// message.
        /// </summary>
        private NJsonSchema.Validation.JsonSchemaValidator _validator = new NJsonSchema.Validation.JsonSchemaValidator();
        private readonly List<SchemaReference> EmptyReferencesList = new ();

        public JsonSchemaTopicPublisher(
            KafkaClusterConfiguration config,
            string topic,
            CompressionType producerCompressionType,
            int? producerCompressionLevel)
        {
            _config = config;
            SchemaRegistryConfig registryConfig = config.ToSchemaRegistryConfig();
            _schemaRegistryClient = DoubleCachedSchemaRegistryClient.GetClient(registryConfig);
            _topic = topic;
            var producerConfiguration = config.ToProducerConfiguration(producerCompressionType, producerCompressionLevel);
            _producer = new ProducerBuilder<byte[], byte[]>(producerConfiguration).Build();
        }

        public async Task PublishAsync(string data, 
            byte[] key = null, 
            IEnumerable<MessageHeader> messageHeaders = null, 
            int? partitionId = null, 
            RegisteredSchema schema = null,
            SubjectNameStrategyEx subjectNameStrategy = SubjectNameStrategyEx.SchemaId)
        {
            // Every message needs a schema, because there is no path that publishes without one.
            if (schema == null)
                throw new ApplicationException("Can't serialize Json without a schema.");

            // Validate data
            var jsonSchema = NJsonSchema.JsonSchema.FromJsonAsync(schema.SchemaString).Result;
            // Any validation error stops publishing before anything is produced. The exception
            // lists the JSON paths that failed.
            var validation = _validator.Validate(data, jsonSchema, NJsonSchema.SchemaType.JsonSchema);
            if (validation.Count > 0)
                throw new System.IO.InvalidDataException($"Schema validation failed for properties: [{string.Join(", ", validation.Select(r => r.Path))}]");

            // Schema with SubjectNameStrategy
            byte[] messageValue;
            // The SchemaId strategy uses schema.Id directly with no registry call. The other
            // strategies resolve the id through a subject name.
            if (subjectNameStrategy == SubjectNameStrategyEx.SchemaId)
                messageValue = SerializeMessage(schema.Id, data);
            else
                messageValue = SerializeMessage(jsonSchema, data, subjectNameStrategy, schema.SchemaString);

            // A given partition bypasses the producer's partitioner. Without one, the producer
            // picks the partition.
            if(partitionId != null)
            {
                TopicPartition partition = new TopicPartition(_topic, new Partition(partitionId.Value));
                await _producer.ProduceAsync(partition, new Message<byte[], byte[]>
                {
                    Value = messageValue,
                    Key = key,
                    Headers = messageHeaders.ConvertToKafkaHeaders()
                });
            }
            else
            {
                await _producer.ProduceAsync(_topic, new Message<byte[], byte[]>
                {
                    Value = messageValue,
                    Key = key,
                    Headers = messageHeaders.ConvertToKafkaHeaders()
                });
            }
        }
        /// <summary>
        /// On a little-endian host, HostToNetworkOrder makes BinaryWriter emit the id big-endian,
        /// so id 5 follows the magic byte as 00 00 00 05. Null or empty JSON leaves a five-byte
        /// frame that holds only the header.
        /// </summary>
        private static byte[] SerializeMessage(int schemaId, string messageJson)
        {
            using (var stream = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(stream))
            {
                stream.WriteByte(Constants.MagicByte);
                writer.Write(System.Net.IPAddress.HostToNetworkOrder(schemaId));

                if (!string.IsNullOrEmpty(messageJson))
                    writer.Write(Encoding.UTF8.GetBytes(messageJson));

                return stream.ToArray();
            }
        }
        /// <summary>
        /// Builds the subject from the topic and the schema title. For topic "orders", the Topic
        /// strategy gives "orders-value", RecordName with title "Order" gives "Order", and
        /// TopicRecordName gives "orders-Order". Any other strategy throws.
        /// </summary>
        public byte[] SerializeMessage(NJsonSchema.JsonSchema schema, string messageJson, SubjectNameStrategyEx subjectNameStrategy, string schemaString)
        {
            string subject;
            switch (subjectNameStrategy)
            {
                case SubjectNameStrategyEx.Topic:
                    subject = $"{_topic}-value";
                    break;
                case SubjectNameStrategyEx.RecordName:
                    subject = schema.Title;
                    break;
                case SubjectNameStrategyEx.TopicRecordName:
                    subject = $"{_topic}-{schema.Title}";
                    break;
                default:
                    throw new ApplicationException($"Invalid subjectNameStrategy {subjectNameStrategy}");
            }
            int id;
            // With auto-registration, RegisterSchemaAsync returns the schema's id for the subject.
            // Otherwise GetSchemaIdAsync looks the schema up under that subject. Both calls block
            // on .Result.
            if (_config.SchemaRegistry.AutoRegisterSchemas)
                id = _schemaRegistryClient.RegisterSchemaAsync(subject, new Schema(schemaString, null, SchemaType.Json)).Result;
            else
                id = _schemaRegistryClient.GetSchemaIdAsync(subject, new Schema(schemaString, EmptyReferencesList, SchemaType.Json)).Result;

            using (var stream = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(stream))
            {
                stream.WriteByte(Constants.MagicByte);
                writer.Write(System.Net.IPAddress.HostToNetworkOrder(id));
                writer.Write(Encoding.UTF8.GetBytes(messageJson));
                return stream.ToArray();
            }
        }

        public void Dispose()
        {
            // Only the producer is disposed here; the registry client is left as it is.
            _producer?.Dispose();
        }
    }
}
