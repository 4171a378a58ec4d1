/*
 * Declares the cluster and schema registry operations that callers depend on. These cover checking
 * a connection, reading cluster, topic and partition offset metadata, and creating and deleting
 * topics. They also cover registering, reading, validating and deleting registry schemas. Cluster
 * members take a KafkaClusterConfiguration as their first argument and registry members a
 * KafkaClusterSchemaRegistryConfiguration, so each call names the cluster or registry it targets.
 */
using Confluent.SchemaRegistry;
using KafkaMagic.Core.Types;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Config;

namespace KafkaMagic.Core.Connector.Interfaces
{
    /// <summary>
    /// Cluster and schema registry management, as its callers use it.
    /// </summary>
    public interface IClusterManagementClient
    {
        Task<VerificationResult> VerifyClusterConnectionAsync(KafkaClusterConfiguration config);
        Task<ClusterMetadata> GetClusterMetadataAsync(KafkaClusterConfiguration config);
        /// <summary>
        /// The result is nullable, so callers must handle a topic for which no metadata is
        /// returned.
        /// </summary>
        Task<ClusterTopicMetadata?> GetTopicMetadataAsync(KafkaClusterConfiguration config, string topic);
        /// <summary>
        /// The only member here that is not asynchronous; partitionIds is nullable.
        /// </summary>
        TopicPartitions GetTopicPartitionsOffsets(KafkaClusterConfiguration config, string topic, IEnumerable<int>? partitionIds, bool getOffsetBoundaries);
        Task<bool> CreateTopicAsync(KafkaClusterConfiguration config, string topic, int numPartitions, short replicationFactor, bool validateOnly);
        Task<bool> DeleteTopicAsync(KafkaClusterConfiguration config, string topic);
        Task<int> RegisterAvroSchemaAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, string topicName, string schema);
        /// <summary>
        /// The version defaults to null here and in the subject-based GetSchemaAsync, so callers
        /// can leave it out.
        /// </summary>
        Task<string> GetAvroSchemaAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, string topicName, int? version = null);
        Task<RegisteredSchema> GetSchemaAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject, int? version = null);
        /// <summary>
        /// Looks a schema up by its numeric id rather than by subject and version.
        /// </summary>
        Task<RegisteredSchema> GetSchemaAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, int id);
        Task<List<string>> GetAllSchemaSubjectsAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig);
        Task<List<int>> GetSchemaSubjectVersionsAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject);
        Task<SchemaDataResponse?> GetSchemaDataAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject, int? version);
        Task<bool> ValidateSchema(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject, string schema, string schemaType);
        Task<int> CreateSchemaAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject, string schema, string schemaType, string compatibility);
        Task<SchemaCompatibility> GetSchemaCompatibilityAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject);
        /// <summary>
        /// Apart from the leading registry configuration, this has the same parameters and result
        /// type as RestService.DeleteSchemaVersion, and the next member likewise matches
        /// RestService.DeleteSchemaPermanent.
        /// </summary>
        Task<List<int>> DeleteSchemaVersion(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject, int? version);
        Task<List<int>> DeleteSchemaPermanent(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject);
        /// <summary>
        /// Takes no registry configuration, unlike every other schema member.
        /// </summary>
        string SchemaSubjectFromTopic(string topicName);
    }
}
