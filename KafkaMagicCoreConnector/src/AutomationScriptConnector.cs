/*
 * Gives automation scripts synchronous access to Kafka topic, message and schema registry
 * operations, blocking on the management and topic clients' asynchronous calls. Most public
 * operations come in two forms: one that looks up a stored cluster configuration by name and a
 * "CO" form that takes the configuration as JSON, and both forms end in one private
 * implementation. Most operations also take a validateOnly flag. In that mode writes are not sent
 * to the cluster but applied to an in-memory picture of cluster topics and registry subjects,
 * which is seeded from the live systems on first use and kept for the connector's lifetime, so
 * later validated steps of the same script see earlier simulated creates, deletes and
 * registrations. In real mode, topic creation and deletion poll cluster metadata until the change
 * shows up or a retry limit runs out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using Confluent.SchemaRegistry;
using KafkaMagic.Core.Connector.Interfaces;
using KafkaMagic.Core.Types;
using KafkaMagic.Core.Types.Automation;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.Types.Query;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Avro;
using Utils = KafkaMagic.Core.Types.Utils;

namespace KafkaMagic.Core.Connector
{
    /// <summary>
    /// Every method blocks the calling thread with .Result or .Wait() on client tasks, so failures
    /// from the clients surface wrapped in AggregateException, while argument and lookup checks
    /// made here throw ApplicationException or ValidationException directly.
    /// </summary>
    public class AutomationScriptConnector : IAutomationScriptConnector
    {
        /// <summary>
        /// Receives raw JSON progress strings from ReportProgress, which invokes it with no null
        /// check, so it must be assigned before a script reports progress.
        /// </summary>
        public Action<string> ProcessProgressReport { get; set; }
        /// <summary>
        /// Passed only to the topic client's boundary and message-reading calls in Search and
        /// GetTopicStats; management client calls and Delay do not observe it.
        /// </summary>
        public CancellationToken CancellationToken { get; set; }
        private readonly IClusterConfigProvider _configProvider;
        private readonly IClusterManagementClient _mgmtClient;
        private readonly ITopicManagementClient _topicClient;
        private readonly IConfiguration _config;
        /// <summary>
        /// Passed unchanged as the store argument to every by-name configuration lookup.
        /// </summary>
        private readonly string _storeId;
        /// <summary>
        /// Simulated cluster state for validate-only runs, one entry per bootstrap servers string
        /// compared case-insensitively. Entries are created once by
        /// EnsureClusterMetadataInLocalList and their Topics lists are then edited in place by
        /// simulated creates and deletes.
        /// </summary>
        private readonly ConcurrentBag<ClusterMetadataInfo> _clusters = new ConcurrentBag<ClusterMetadataInfo>();
        /// <summary>
        /// Simulated registry state for validate-only runs, one entry per registry URL compared
        /// case-insensitively. Each maps subject to schema text, where a null text marks a subject
        /// that exists on the live registry but whose text has not been loaded.
        /// </summary>
        private readonly ConcurrentBag<SchemaRegistryInfo> _schemaRegistries = new ConcurrentBag<SchemaRegistryInfo>();

        /// <summary>
        /// Stores the collaborators as given, without null checks.
        /// </summary>
        public AutomationScriptConnector(IClusterManagementClient mgmtClient, IClusterConfigProvider configProvider, ITopicManagementClient topicClient, IConfiguration config)
        {
            _mgmtClient = mgmtClient;
            _configProvider = configProvider;
            _topicClient = topicClient;
            _config = config;
            _storeId = "";
        }

        /// <summary>
        /// The cluster is resolved by name first, so an unknown name fails before any topic or
        /// schema check. A blank avroSchema creates the topic without registering a schema.
        /// </summary>
        public void CreateTopic(bool validateOnly, string clusterName, string topicName, int partitions, int replicationFactor, string avroSchema)
        {
            var clusterConfig = GetClusterConfigObject(clusterName, "createTopic");
            CreateTopicFromConfig(validateOnly, clusterConfig, topicName, partitions, replicationFactor, avroSchema, "createTopic");
        }

        /// <summary>
        /// Same as CreateTopic but the cluster configuration is deserialized from JSON instead of
        /// looked up.
        /// </summary>
        public void CreateTopicCO(bool validateOnly, string clusterConfigJson, string topicName, int partitions, int replicationFactor, string avroSchema)
        {
            var clusterConfig = ConvertToClusterConfigObject(clusterConfigJson, "createTopic");
            CreateTopicFromConfig(validateOnly, clusterConfig, topicName, partitions, replicationFactor, avroSchema, "createTopic");
        }

        /// <summary>
        /// Throws only for a blank string; the JSON is otherwise handed straight to Json.NET, whose
        /// parse errors are not rewrapped. The method argument only prefixes the error message.
        /// </summary>
        private static KafkaClusterConfiguration ConvertToClusterConfigObject(string clusterConfigJson, string method)
        {
            if (string.IsNullOrWhiteSpace(clusterConfigJson))
                throw new ApplicationException($"{method}: cluster configuration object is required");
            return JsonConvert.DeserializeObject<KafkaClusterConfiguration>(clusterConfigJson);
        }

        /// <summary>
        /// Blocks on the provider's asynchronous lookup and turns both a blank name and a missing
        /// record into an ApplicationException prefixed with the calling operation's label.
        /// </summary>
        private KafkaClusterConfiguration GetClusterConfigObject(string clusterName, string method)
        {
            if (string.IsNullOrWhiteSpace(clusterName))
                throw new ApplicationException($"{method}: Cluster name or configuration must be provided.");

            var clusterConfig = _configProvider.GetConfigurationByNameAsync(_storeId, clusterName).Result;

            if (clusterConfig == null)
                throw new ApplicationException($"{method}: Can't find configuration record for cluster name '{clusterName}'");

            return clusterConfig;
        }

        /// <summary>
        /// Resolves the cluster by name, then shares the private DeleteTopic path with the JSON
        /// form.
        /// </summary>
        public void DeleteTopic(bool validateOnly, string clusterName, string topicName)
        {
            var clusterConfig = GetClusterConfigObject(clusterName, "Topic.delete");
            DeleteTopic(validateOnly, clusterConfig, topicName);
        }

        /// <summary>
        /// JSON-configuration form of DeleteTopic, sharing the same private implementation and
        /// deletion gate.
        /// </summary>
        public void DeleteTopicCO(bool validateOnly, string clusterConfigJson, string topicName)
        {
            var clusterConfig = ConvertToClusterConfigObject(clusterConfigJson, "Topic.delete");
            DeleteTopic(validateOnly, clusterConfig, topicName);
        }

        /// <summary>
        /// The application-configuration gate is checked before validateOnly, so a disabled setting
        /// makes even a validate-only delete fail.
        /// </summary>
        private void DeleteTopic(bool validateOnly, KafkaClusterConfiguration clusterConfig, string topicName)
        {
            // TryParse leaves false for a missing, empty or non-boolean value, so deletion works
            // only when ALLOW_TOPIC_DELETE reads as true, for example "true" or "True".
            bool.TryParse(_config["ALLOW_TOPIC_DELETE"], out bool allowTopicDelete);
            if (!allowTopicDelete)
                throw new ApplicationException($"Topic deletion is disabled in app configuration.");

            // Removing the topic from the simulated list lets a later validated create of the same
            // name pass and makes later validated search, stats or publish steps report it
            // missing.
            if (validateOnly)
            {
                var cluster = EnsureClusterMetadataInLocalList(clusterConfig, "Topic.delete");
                var localTopic = cluster.Topics.FirstOrDefault(t => t.Topic == topicName);
                if (localTopic != null)
                {
                    cluster.Topics.Remove(localTopic);
                }
                else
                {
                    throw new ApplicationException($"Topic.delete: Topic '{topicName}' doesn't exist.");
                }
            }
            else
            {
                // After the delete request the loop polls cluster metadata up to 10 times with a
                // 2000 ms pause after each sighting, so it waits at most about 20 seconds; it
                // returns without error even if the topic is still listed after the last attempt.
                _mgmtClient.DeleteTopicAsync(clusterConfig, topicName).Wait();
                for (int it = 0; it < 10; it++)
                {
                    // Each attempt fetches the whole cluster's metadata and scans it for the exact
                    // topic name.
                    var topics = _mgmtClient.GetClusterMetadataAsync(clusterConfig).Result.Topics;
                    if (topics.Any(t => t.Topic == topicName))
                        Task.Delay(2000).Wait();
                    else
                        break;
                }
            }
        }

        /// <summary>
        /// Clones within one cluster: the null source configuration passed on is replaced by the
        /// target configuration in the private implementation.
        /// </summary>
        public void CreateTopicClone(bool validateOnly, string targetClusterName, string newTopicName, string sourceTopicName
            , int partitions, int replicationFactor)
        {
            if (string.IsNullOrWhiteSpace(targetClusterName))
                throw new ApplicationException($"createTopicClone: Cluster name or configuration must be provided.");

            var targetClusterConfig = _configProvider.GetConfigurationByNameAsync(_storeId, targetClusterName).Result;
            if (targetClusterConfig == null)
                throw new ApplicationException($"createTopicClone: Can't find configuration record for cluster name '{targetClusterName}'");

            CreateTopicClone(validateOnly, targetClusterConfig, newTopicName, sourceTopicName, null, partitions, replicationFactor);
        }

        /// <summary>
        /// JSON form of the same-cluster clone; the source is again the target cluster itself.
        /// </summary>
        public void CreateTopicCloneCO1(bool validateOnly, string targetClusterConfigJson, string newTopicName, string sourceTopicName
            , int partitions, int replicationFactor)
        {
            var targetClusterConfig = ConvertToClusterConfigObject(targetClusterConfigJson, "createTopicClone");
            CreateTopicClone(validateOnly, targetClusterConfig, newTopicName, sourceTopicName, null, partitions, replicationFactor);
        }

        /// <summary>
        /// The target is resolved before the source, so when both names are bad the error names the
        /// target.
        /// </summary>
        public void CreateTopicClone(bool validateOnly, string targetClusterName, string newTopicName, string sourceTopicName, string sourceClusterName
            , int partitions, int replicationFactor)
        {
            if (string.IsNullOrWhiteSpace(targetClusterName))
                throw new ApplicationException($"createTopicClone: Target cluster name or configuration must be provided.");

            var targetClusterConfig = _configProvider.GetConfigurationByNameAsync(_storeId, targetClusterName).Result;
            if (targetClusterConfig == null)
                throw new ApplicationException($"createTopicClone: Can't find configuration record for target cluster name '{targetClusterName}'");

            if (string.IsNullOrWhiteSpace(sourceClusterName))
                throw new ApplicationException($"createTopicClone: Source cluster name or configuration is empty.");

            var sourceClusterConfig = _configProvider.GetConfigurationByNameAsync(_storeId, sourceClusterName).Result;
            if (sourceClusterConfig == null)
                throw new ApplicationException($"createTopicClone: Can't find configuration record for source cluster name '{sourceClusterName}'");

            CreateTopicClone(validateOnly, targetClusterConfig, newTopicName, sourceTopicName, sourceClusterConfig, partitions, replicationFactor);
        }

        /// <summary>
        /// Mixed form: target configuration from JSON, source cluster looked up by name.
        /// </summary>
        public void CreateTopicCloneCO1(bool validateOnly, string targetClusterConfigJson, string newTopicName, string sourceTopicName, string sourceClusterName
            , int partitions, int replicationFactor)
        {
            var targetClusterConfig = ConvertToClusterConfigObject(targetClusterConfigJson, "createTopicClone");

            if (string.IsNullOrWhiteSpace(sourceClusterName))
                throw new ApplicationException($"createTopicClone: Source cluster name or configuration is empty.");

            var sourceClusterConfig = _configProvider.GetConfigurationByNameAsync(_storeId, sourceClusterName).Result;
            if (sourceClusterConfig == null)
                throw new ApplicationException($"createTopicClone: Can't find configuration record for source cluster name '{sourceClusterName}'");

            CreateTopicClone(validateOnly, targetClusterConfig, newTopicName, sourceTopicName, sourceClusterConfig, partitions, replicationFactor);
        }

        /// <summary>
        /// Mixed form: target looked up by name, source configuration from JSON.
        /// </summary>
        public void CreateTopicCloneCO2(bool validateOnly, string targetClusterName, string newTopicName, string sourceTopicName, string sourceClusterConfigJson
            , int partitions, int replicationFactor)
        {
            if (string.IsNullOrWhiteSpace(targetClusterName))
                throw new ApplicationException($"createTopicClone: Target cluster name or configuration must be provided.");

            var targetClusterConfig = _configProvider.GetConfigurationByNameAsync(_storeId, targetClusterName).Result;
            if (targetClusterConfig == null)
                throw new ApplicationException($"createTopicClone: Can't find configuration record for target cluster name '{targetClusterName}'");

            var sourceClusterConfig = ConvertToClusterConfigObject(sourceClusterConfigJson, "createTopicClone");

            CreateTopicClone(validateOnly, targetClusterConfig, newTopicName, sourceTopicName, sourceClusterConfig, partitions, replicationFactor);
        }

        /// <summary>
        /// Both configurations come from JSON; the target is parsed first, so a blank target is
        /// reported before a blank source.
        /// </summary>
        public void CreateTopicCloneCO3(bool validateOnly, string targetClusterConfigJson, string newTopicName, string sourceTopicName, string sourceClusterConfigJson
            , int partitions, int replicationFactor)
        {
            var targetClusterConfig = ConvertToClusterConfigObject(targetClusterConfigJson, "createTopicClone");
            var sourceClusterConfig = ConvertToClusterConfigObject(sourceClusterConfigJson, "createTopicClone");

            CreateTopicClone(validateOnly, targetClusterConfig, newTopicName, sourceTopicName, sourceClusterConfig, partitions, replicationFactor);
        }

        /// <summary>
        /// Creates a new topic on the target cluster carrying over the source topic's schema, when
        /// the source has a registry and one is found, and, in real mode, the source topic's
        /// partition count when none is given. Replication factor is never copied; a value of zero
        /// or less becomes 1 in CreateTopicFromConfig.
        /// </summary>
        private void CreateTopicClone(bool validateOnly, KafkaClusterConfiguration targetClusterConfig, string newTopicName, string sourceTopicName
            , KafkaClusterConfiguration sourceClusterConfig, int partitions, int replicationFactor)
        {
            // A null source means the topic is cloned inside the target cluster.
            if (sourceClusterConfig == null)
            {
                sourceClusterConfig = targetClusterConfig;
            }

            string? sourceAvroSchema = null;
            // In validate mode the schema comes from the simulated registry: cached text if
            // present, otherwise a live fetch by the subject derived from the source topic.
            // Partitions are not looked up here, so a count of zero or less ends up as 1.
            if (validateOnly)
            {
                if (!string.IsNullOrWhiteSpace(sourceClusterConfig.SchemaRegistry?.SchemaRegistryUrl))
                {
                    sourceAvroSchema = GetRealOrFakeSchema(sourceClusterConfig.SchemaRegistry, sourceTopicName, null, "createTopicClone");
                    if (!string.IsNullOrWhiteSpace(sourceAvroSchema))
                    {
                        // A found source schema needs a registry on the target to be registered
                        // on, so a target without one fails before anything is created or
                        // simulated.
                        if (string.IsNullOrWhiteSpace(targetClusterConfig.SchemaRegistry?.SchemaRegistryUrl))
                            throw new ApplicationException($"createTopicClone: Can't register Avro schema, target cluster configuration object does not contain Schema Registry configuration.");
                    }
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(sourceClusterConfig.SchemaRegistry?.SchemaRegistryUrl))
                {
                    try
                    {
                        // Any failure of this fetch, including a subject that does not exist,
                        // leaves sourceAvroSchema null, and the clone then goes ahead as a topic
                        // without a schema.
                        sourceAvroSchema = _mgmtClient.GetAvroSchemaAsync(sourceClusterConfig.SchemaRegistry, sourceTopicName, null).Result;
                    }
                    catch
                    { }
                }
                if (!string.IsNullOrWhiteSpace(sourceAvroSchema))
                {
                    if (string.IsNullOrWhiteSpace(targetClusterConfig.SchemaRegistry?.SchemaRegistryUrl))
                        throw new ApplicationException($"createTopicClone: Can't register Avro schema, target cluster configuration object does not contain Schema Registry configuration.");
                }

                // A partition count of zero or less copies the source topic's count, for example a
                // source with 6 partitions and partitions 0 gives 6.
                if (partitions <= 0)
                    partitions = _mgmtClient.GetTopicMetadataAsync(sourceClusterConfig, sourceTopicName).Result.Partitions.Count;
            }

            // The schema passed here is validated and, in real mode, registered for the new topic
            // during creation; in validate mode it is recorded in the simulated registry.
            CreateTopicFromConfig(validateOnly, targetClusterConfig, newTopicName, partitions, replicationFactor, sourceAvroSchema, "createTopicClone");

            if (!string.IsNullOrWhiteSpace(sourceAvroSchema))
            {
                // Registers the same schema under the new topic's derived subject through the
                // older registration path, which validates the topic name and schema text again
                // first.
                RegisterAvroSchema(validateOnly, targetClusterConfig.SchemaRegistry, newTopicName, sourceAvroSchema, "createTopicClone");
            }
        }

        /// <summary>
        /// Topic name and schema are validated before anything else, so an invalid request never
        /// touches the simulated state or the cluster. Counts are then normalised and the create is
        /// either simulated or sent to the cluster.
        /// </summary>
        private void CreateTopicFromConfig(bool validateOnly, KafkaClusterConfiguration clusterConfig, string topicName, int partitions
            , int replicationFactor, string avroSchema, string method)
        {
            ValidateTopicName(topicName, method);

            if (!string.IsNullOrWhiteSpace(avroSchema))
                ValidateAvroSchema(avroSchema, method);

            // Zero or negative partition counts become 1, for example -3 gives 1.
            if (partitions <= 0)
                partitions = 1;

            // Same normalisation for replication factor: 0 gives 1, while positive values pass
            // through unchanged.
            if (replicationFactor <= 0)
                replicationFactor = 1;

            if (validateOnly)
            {
                // The registry is resolved before the cluster list is touched, so a schema with no
                // registry configuration throws without adding the topic to the simulated cluster.
                SchemaRegistryInfo? schemaRegistry = null;
                if (!string.IsNullOrWhiteSpace(avroSchema))
                    schemaRegistry = EnsureSchemaRegistryInLocalList(clusterConfig.SchemaRegistry, method);

                // Duplicate names are caught only against the simulated list, which holds the live
                // topics plus earlier simulated changes.
                var cluster = EnsureClusterMetadataInLocalList(clusterConfig, method);
                if (cluster.Topics.Any(t => t.Topic == topicName))
                    throw new ApplicationException($"{method}: Topic '{topicName}' already exists.");
                // The new simulated topic is marked Avro exactly when a non-blank schema came with
                // it.
                cluster.Topics.Add(new TopicMetadataInfo() { Topic = topicName, IsAvro = !string.IsNullOrWhiteSpace(avroSchema) });

                if (schemaRegistry != null)
                {
                    // Kept under the subject derived from the topic, as a live create registers it
                    // and as lookups by topic find it; a new version replaces a cached one.
                    schemaRegistry.Schemas[_mgmtClient.SchemaSubjectFromTopic(topicName)] = avroSchema;
                }
            }
            else
            {
                // The cast to short happens in an unchecked context, so a replication factor above
                // 32767 wraps instead of failing here.
                _mgmtClient.CreateTopicAsync(clusterConfig, topicName, partitions, (short)replicationFactor, false).Wait();
                // The schema is registered only after the topic create has completed.
                if (!string.IsNullOrWhiteSpace(avroSchema))
                    _mgmtClient.RegisterAvroSchemaAsync(clusterConfig.SchemaRegistry, topicName, avroSchema).Wait();

                // Polls up to 20 times with 2000 ms pauses, about 40 seconds at most, until the
                // new topic appears in cluster metadata; it returns without error if it never
                // does.
                for (int it = 0; it < 20; it++)
                {
                    var topics = _mgmtClient.GetClusterMetadataAsync(clusterConfig).Result.Topics;
                    if (topics.Any(t => t.Topic == topicName))
                        break;
                    else
                        Task.Delay(2000).Wait();
                }
            }
        }

        /// <summary>
        /// Parses the text with the Avro library only to check it; parse errors carry the library's
        /// message, and any other exception becomes a generic invalid-schema error.
        /// </summary>
        private static void ValidateAvroSchema(string avroSchema, string method)
        {
            try
            {
                Avro.Schema.Parse(avroSchema);
            }
            catch (SchemaParseException ex)
            {
                throw new ApplicationException($"{method}: Invalid Avro schema. {ex.Message}");
            }
            catch
            {
                throw new ApplicationException($"{method}: Invalid Avro schema.");
            }
        }

        /// <summary>
        /// Any non-blank text returned by the shared validator counts as an error and is added to
        /// the thrown message.
        /// </summary>
        private static void ValidateTopicName(string topicName, string method)
        {
            var error = Utils.ValidateTopicName(topicName);
            if (!string.IsNullOrWhiteSpace(error))
                throw new ApplicationException($"{method}: Invalid topic name. {error}");
        }

        /// <summary>
        /// Same pattern as ValidateTopicName, using the shared subject-name rules.
        /// </summary>
        private static void ValidateSubjectName(string subjectName, string method)
        {
            var error = Utils.ValidateSubjectName(subjectName);
            if (!string.IsNullOrWhiteSpace(error))
                throw new ApplicationException($"{method}: Invalid subject name. {error}");
        }

        /// <summary>
        /// On the first call for a bootstrap servers string, fetches live metadata and copies each
        /// topic's name and Avro flag into new objects, so simulated edits stay in this connector.
        /// Later calls return the same entry with all earlier edits, even if other fields of the
        /// configuration differ.
        /// </summary>
        private ClusterMetadataInfo EnsureClusterMetadataInLocalList(KafkaClusterConfiguration clusterConfig, string method)
        {
            ClusterMetadataInfo cluster = _clusters.FirstOrDefault(c => c.BootstrapServers.Equals(clusterConfig.BootstrapServers, StringComparison.OrdinalIgnoreCase));
            if (cluster == null)
            {
                var metadata = _mgmtClient.GetClusterMetadataAsync(clusterConfig).Result;
                cluster = new ClusterMetadataInfo()
                {
                    BootstrapServers = clusterConfig.BootstrapServers,
                    Topics = metadata.Topics.Select(t => new TopicMetadataInfo() { Topic = t.Topic, IsAvro = t.IsAvro }).ToList()
                };
                // When the cluster has a registry URL, that registry is loaded into the simulated
                // list at the same time as the cluster.
                if (!string.IsNullOrWhiteSpace(clusterConfig.SchemaRegistry?.SchemaRegistryUrl))
                {
                    cluster.SchemaRegistryUrl = clusterConfig.SchemaRegistry.SchemaRegistryUrl;
                    EnsureSchemaRegistryInLocalList(clusterConfig.SchemaRegistry, method);
                }
                _clusters.Add(cluster);
            }

            return cluster;
        }

        /// <summary>
        /// Throws for a missing configuration or blank URL. On the first call for a URL it loads
        /// every subject name from the live registry with a null text; texts are filled only by
        /// simulated registrations or creates, not by reads.
        /// </summary>
        private SchemaRegistryInfo EnsureSchemaRegistryInLocalList(KafkaClusterSchemaRegistryConfiguration schemaConfig, string method)
        {
            if (schemaConfig == null)
                throw new ApplicationException($"{method}: Schema registry configuration object was not provided.");

            if (string.IsNullOrWhiteSpace(schemaConfig.SchemaRegistryUrl))
                throw new ApplicationException($"{method}: Schema registry Url was not provided.");

            SchemaRegistryInfo? schema = _schemaRegistries.FirstOrDefault(s => s.SchemaRegistryUrl.Equals(schemaConfig.SchemaRegistryUrl, StringComparison.OrdinalIgnoreCase));
            if (schema == null)
            {
                schema = new SchemaRegistryInfo()
                {
                    Schemas = _mgmtClient.GetAllSchemaSubjectsAsync(schemaConfig).Result?.ToDictionary(s => s, s => (string?)null),
                    SchemaRegistryUrl = schemaConfig.SchemaRegistryUrl
                };
                _schemaRegistries.Add(schema);
            }
            return schema;
        }

        /// <summary>
        /// Returns null instead of throwing when the named cluster has no registry configured.
        /// </summary>
        public int[]? DeleteSchema(bool validateOnly, string clusterName, string subject)
        {
            var clusterConfig = GetClusterConfigObject(clusterName, "deleteSchema");
            if (clusterConfig?.SchemaRegistry == null)
                return null;
            else
                return DeleteSchema(validateOnly, clusterConfig.SchemaRegistry, subject);
        }

        /// <summary>
        /// A blank JSON string throws, but a configuration without a registry URL returns null,
        /// matching the by-name form's result for a missing registry.
        /// </summary>
        public int[]? DeleteSchemaCO(bool validateOnly, string schemaConfigJson, string subject)
        {
            if (string.IsNullOrWhiteSpace(schemaConfigJson))
                throw new ApplicationException($"deleteSchema: Schema Registry configuration object is required.");

            var schemaConfig = JsonConvert.DeserializeObject<KafkaClusterSchemaRegistryConfiguration>(schemaConfigJson);
            if (string.IsNullOrWhiteSpace(schemaConfig?.SchemaRegistryUrl))
                return null;

            return DeleteSchema(validateOnly, schemaConfig, subject);
        }

        /// <summary>
        /// Validate mode returns an empty array and leaves the simulated registry unchanged, so the
        /// subject still counts as existing for later validated reads. Real mode returns the
        /// client's integer list as an array, or null when the client returns null.
        /// </summary>
        public int[]? DeleteSchema(bool validateOnly, KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject)
        {
            if (validateOnly)
                return Array.Empty<int>();

            return _mgmtClient.DeleteSchemaPermanent(schemaConfig, subject).Result?.ToArray();
        }

        /// <summary>
        /// Returns null instead of throwing when the named cluster has no registry configured; a
        /// null version is passed through to the client as is.
        /// </summary>
        public int[]? DeleteSchemaVersion(bool validateOnly, string clusterName, string subject, int? version)
        {
            var clusterConfig = GetClusterConfigObject(clusterName, "deleteSchemaVersion");
            if (clusterConfig?.SchemaRegistry == null)
                return null;
            else
                return DeleteSchemaVersion(validateOnly, clusterConfig.SchemaRegistry, subject, version);
        }

        /// <summary>
        /// Same input checks as DeleteSchemaCO, then the shared version-delete path.
        /// </summary>
        public int[]? DeleteSchemaVersionCO(bool validateOnly, string schemaConfigJson, string subject, int? version)
        {
            if (string.IsNullOrWhiteSpace(schemaConfigJson))
                throw new ApplicationException($"deleteSchemaVersion: Schema Registry configuration object is required.");

            var schemaConfig = JsonConvert.DeserializeObject<KafkaClusterSchemaRegistryConfiguration>(schemaConfigJson);
            if (string.IsNullOrWhiteSpace(schemaConfig?.SchemaRegistryUrl))
                return null;

            return DeleteSchemaVersion(validateOnly, schemaConfig, subject, version);
        }

        /// <summary>
        /// Validate mode returns an empty array without touching the simulated registry; real mode
        /// forwards subject and version to the client.
        /// </summary>
        public int[]? DeleteSchemaVersion(bool validateOnly, KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject, int? version)
        {
            if (validateOnly)
                return Array.Empty<int>();

            return _mgmtClient.DeleteSchemaVersion(schemaConfig, subject, version).Result?.ToArray();
        }

        /// <summary>
        /// Returns null when the named cluster has no registry configured.
        /// </summary>
        public string? GetSchemaById(bool validateOnly, string clusterName, int schemaId)
        {
            var clusterConfig = GetClusterConfigObject(clusterName, "getSchemaById");
            if (clusterConfig?.SchemaRegistry == null)
                return null;
            else
                return GetSchemaById(validateOnly, clusterConfig.SchemaRegistry, schemaId);
        }

        /// <summary>
        /// A blank JSON string throws; a configuration without a registry URL returns null.
        /// </summary>
        public string? GetSchemaByIdCO(bool validateOnly, string schemaConfigJson, int schemaId)
        {
            if (string.IsNullOrWhiteSpace(schemaConfigJson))
                throw new ApplicationException($"getSchemaById: Schema Registry configuration object is required.");

            var schemaConfig = JsonConvert.DeserializeObject<KafkaClusterSchemaRegistryConfiguration>(schemaConfigJson);
            if (string.IsNullOrWhiteSpace(schemaConfig?.SchemaRegistryUrl))
                return null;

            return GetSchemaById(validateOnly, schemaConfig, schemaId);
        }

        /// <summary>
        /// The simulated registry is keyed by subject only, so validate mode has nothing to look up
        /// by id and returns null.
        /// </summary>
        private string? GetSchemaById(bool validateOnly, KafkaClusterSchemaRegistryConfiguration schemaConfig, int schemaId)
        {
            if (validateOnly)
                return null;

            return _mgmtClient.GetSchemaAsync(schemaConfig, schemaId).Result?.SchemaString;
        }

        /// <summary>
        /// Returns null when the named cluster has no registry configured; otherwise reads by
        /// subject and optional version.
        /// </summary>
        public string? GetSchema(bool validateOnly, string clusterName, string subjectName, int? version)
        {
            var clusterConfig = GetClusterConfigObject(clusterName, "getSchema");
            if (clusterConfig?.SchemaRegistry == null)
                return null;
            else
                return GetSchema(validateOnly, clusterConfig.SchemaRegistry, subjectName, version);
        }

        /// <summary>
        /// A blank JSON string throws; a configuration without a registry URL returns null.
        /// </summary>
        public string? GetSchemaCO(bool validateOnly, string schemaConfigJson, string subjectName, int? version)
        {
            if (string.IsNullOrWhiteSpace(schemaConfigJson))
                throw new ApplicationException($"getSchema: Schema Registry configuration object is required.");

            var schemaConfig = JsonConvert.DeserializeObject<KafkaClusterSchemaRegistryConfiguration>(schemaConfigJson);
            if (string.IsNullOrWhiteSpace(schemaConfig?.SchemaRegistryUrl))
                return null;

            return GetSchema(validateOnly, schemaConfig, subjectName, version);
        }

        /// <summary>
        /// The subject name is checked in both modes. In validate mode an unknown subject throws,
        /// while a known one returns cached or live text.
        /// </summary>
        private string? GetSchema(bool validateOnly, KafkaClusterSchemaRegistryConfiguration schemaConfig, string subjectName
            , int? version)
        {
            ValidateSubjectName(subjectName, "getSchema");

            // In validate mode the subject must be in the simulated registry, either loaded from
            // the live registry or added by an earlier simulated step.
            if (validateOnly)
            {
                var schema = GetRealOrFakeSchemaBySubject(schemaConfig, subjectName, version, "getSchema");
                if (schema == null)
                    throw new ApplicationException($"getSchema: subject '{subjectName}' doesn't exist in schema registry {schemaConfig?.SchemaRegistryUrl}");
                return schema;
            }
            else
                return _mgmtClient.GetSchemaAsync(schemaConfig, subjectName, version).Result?.SchemaString;
        }

        /// <summary>
        /// Topic-based read: the subject is derived from the topic name by the management client.
        /// </summary>
        [Obsolete]
        public string? GetAvroSchema(bool validateOnly, string clusterName, string topicName, int? version)
        {
            var clusterConfig = GetClusterConfigObject(clusterName, "getAvroSchema");
            if (clusterConfig?.SchemaRegistry == null)
                return null;
            else
                return GetAvroSchema(validateOnly, clusterConfig.SchemaRegistry, topicName, version);
        }

        /// <summary>
        /// A blank JSON string throws; a configuration without a registry URL returns null.
        /// </summary>
        [Obsolete]
        public string? GetAvroSchemaCO(bool validateOnly, string schemaConfigJson, string topicName, int? version)
        {
            if (string.IsNullOrWhiteSpace(schemaConfigJson))
                throw new ApplicationException($"getAvroSchema: Schema Registry configuration object is required.");

            var schemaConfig = JsonConvert.DeserializeObject<KafkaClusterSchemaRegistryConfiguration>(schemaConfigJson);
            if (string.IsNullOrWhiteSpace(schemaConfig?.SchemaRegistryUrl))
                return null;

            return GetAvroSchema(validateOnly, schemaConfig, topicName, version);
        }

        /// <summary>
        /// The topic name is checked first. In validate mode an unknown derived subject throws; in
        /// real mode the client's result is returned directly.
        /// </summary>
        [Obsolete]
        private string? GetAvroSchema(bool validateOnly, KafkaClusterSchemaRegistryConfiguration schemaConfig, string topicName
            , int? version)
        {
            ValidateTopicName(topicName, "getAvroSchema");

            if (validateOnly)
            {
                var schema = GetRealOrFakeSchema(schemaConfig, topicName, version, "getAvroSchema");
                if (schema == null)
                    throw new ApplicationException($"getAvroSchema: subject '{topicName}' doesn't exist in schema registry {schemaConfig?.SchemaRegistryUrl}");
                return schema;
            }
            else
                return _mgmtClient.GetAvroSchemaAsync(schemaConfig, topicName, version).Result;
        }

        /// <summary>
        /// Looks up the subject derived from the topic in the simulated registry. A cached text is
        /// returned whatever version is asked for. A null text is fetched live, with any failure
        /// leaving null, and is not stored back, so each call fetches again. A subject not in the
        /// registry gives null.
        /// </summary>
        [Obsolete]
        private string? GetRealOrFakeSchema(KafkaClusterSchemaRegistryConfiguration schemaConfig, string topicName, int? version
            , string method)
        {
            string subject = _mgmtClient.SchemaSubjectFromTopic(topicName);
            SchemaRegistryInfo schemaRegistry = EnsureSchemaRegistryInLocalList(schemaConfig, method);
            if (schemaRegistry.Schemas.ContainsKey(subject))
            {
                string? schema = schemaRegistry.Schemas[subject];
                if (schema == null)
                {
                    try
                    {
                        schema = _mgmtClient.GetAvroSchemaAsync(schemaConfig, topicName, version).Result;
                    }
                    catch
                    { }
                }
                return schema;
            }
            else
                return null;
        }

        /// <summary>
        /// Same lookup as GetRealOrFakeSchema but keyed directly by subject and fetched through the
        /// generic schema call.
        /// </summary>
        private string? GetRealOrFakeSchemaBySubject(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject, int? version
            , string method)
        {
            SchemaRegistryInfo schemaRegistry = EnsureSchemaRegistryInLocalList(schemaConfig, method);
            if (schemaRegistry.Schemas.ContainsKey(subject))
            {
                string? schema = schemaRegistry.Schemas[subject];
                if (schema == null)
                {
                    try
                    {
                        schema = _mgmtClient.GetSchemaAsync(schemaConfig, subject, version).Result?.SchemaString;
                    }
                    catch
                    { }
                }
                return schema;
            }
            else
                return null;
        }

        /// <summary>
        /// Returns the named cluster's configuration as JSON with four credential fields
        /// overwritten by a fixed mask when they are set; the mask is written onto the object
        /// returned by the provider before serialization.
        /// </summary>
        public string GetClusterConfig(string clusterName)
        {
            var clusterConfig = GetClusterConfigObject(clusterName, "getClusterConfig");

            //clear security fields
            if (!string.IsNullOrWhiteSpace(clusterConfig?.SchemaRegistry?.SchemaRegistryBasicAuthUserInfo))
                clusterConfig.SchemaRegistry.SchemaRegistryBasicAuthUserInfo = "*****";

            if (!string.IsNullOrWhiteSpace(clusterConfig?.SaslPassword))
                clusterConfig.SaslPassword = "*****";

            if (!string.IsNullOrWhiteSpace(clusterConfig?.SslKeyPassword))
                clusterConfig.SslKeyPassword = "*****";

            if (!string.IsNullOrWhiteSpace(clusterConfig?.SslKeystorePassword))
                clusterConfig.SslKeystorePassword = "*****";

            return JsonConvert.SerializeObject(clusterConfig, Formatting.None);
        }

        /// <summary>
        /// Has no validate mode, so it always reads the live cluster.
        /// </summary>
        public string GetMetadata(string clusterName, string topicName)
        {
            var clusterConfig = GetClusterConfigObject(clusterName, "getMetadata");

            return GetMetadata(clusterConfig, topicName);
        }

        /// <summary>
        /// JSON-configuration form of GetMetadata, likewise always reading the live cluster.
        /// </summary>
        public string GetMetadataCO(string clusterConfigJson, string topicName)
        {
            var clusterConfig = ConvertToClusterConfigObject(clusterConfigJson, "createTopic");

            return GetMetadata(clusterConfig, topicName);
        }

        /// <summary>
        /// A blank topic name returns metadata for the whole cluster; otherwise only the named
        /// topic's metadata is serialized.
        /// </summary>
        private string GetMetadata(KafkaClusterConfiguration clusterConfig, string topicName)
        {
            if (string.IsNullOrWhiteSpace(topicName))
                return JsonConvert.SerializeObject(_mgmtClient.GetClusterMetadataAsync(clusterConfig).Result, Formatting.None);
            else
                return JsonConvert.SerializeObject(_mgmtClient.GetTopicMetadataAsync(clusterConfig, topicName).Result, Formatting.None);
        }

        /// <summary>
        /// Unlike the read and delete forms, a cluster without a registry makes registration throw.
        /// </summary>
        public int RegisterSchema(bool validateOnly, string clusterName, string subjectName, string schema, string schemaType
            , string compatibility)
        {
            var clusterConfig = GetClusterConfigObject(clusterName, "registerSchema");
            if (clusterConfig?.SchemaRegistry == null)
                throw new ApplicationException($"registerAvroSchema: Can't register Avro schema, target cluster configuration object does not contain Schema Registry configuration.");
            return RegisterSchema(validateOnly, clusterConfig.SchemaRegistry, subjectName, schema, schemaType, compatibility, "registerSchema");
        }

        /// <summary>
        /// Throws for blank JSON or a missing registry URL, and discards the registration result.
        /// </summary>
        public void RegisterSchemaCO(bool validateOnly, string schemaConfigJson, string subjectName, string schema, string schemaType
            , string compatibility)
        {
            if (string.IsNullOrWhiteSpace(schemaConfigJson))
                throw new ApplicationException($"registerSchema: Schema Registry configuration object is required.");

            var schemaConfig = JsonConvert.DeserializeObject<KafkaClusterSchemaRegistryConfiguration>(schemaConfigJson);
            if (string.IsNullOrWhiteSpace(schemaConfig?.SchemaRegistryUrl))
                throw new ApplicationException($"registerSchema: invalid Schema Registry configuration object.");

            RegisterSchema(validateOnly, schemaConfig, subjectName, schema, schemaType, compatibility, "registerSchema");
        }

        /// <summary>
        /// In validate mode the live registry is still asked whether the schema fits the subject.
        /// An incompatible schema fails only when no compatibility setting is given; with one, the
        /// schema is recorded in the simulated registry anyway and 0 is returned. Real mode returns
        /// the client's integer result.
        /// </summary>
        public int RegisterSchema(bool validateOnly, KafkaClusterSchemaRegistryConfiguration schemaConfig, string subjectName, string schema, string schemaType
            , string compatibility, string method)
        {
            if (validateOnly)
            {
                if (!_mgmtClient.ValidateSchema(schemaConfig, subjectName, schema, schemaType).Result)
                {
                    if (string.IsNullOrEmpty(compatibility))
                        throw new ValidationException($"{method}: schema '{subjectName}' is not compatible with current schema in the Registry.");
                }
                SchemaRegistryInfo schemaRegistry = EnsureSchemaRegistryInLocalList(schemaConfig, method);
                schemaRegistry.Schemas[subjectName] = schema;

                return 0;
            }
            else
            {
                return _mgmtClient.CreateSchemaAsync(schemaConfig, subjectName, schema, schemaType, compatibility).Result;
            }
        }

        /// <summary>
        /// Topic-based registration: the registry comes from the named cluster, and a cluster
        /// without one throws.
        /// </summary>
        [Obsolete("Replaced by RegisterSchema")]
        public void RegisterAvroSchema(bool validateOnly, string clusterName, string topicName, string schema)
        {
            var clusterConfig = GetClusterConfigObject(clusterName, "registerAvroSchema");
            if (clusterConfig?.SchemaRegistry == null)
                throw new ApplicationException($"registerAvroSchema: Can't register Avro schema, target cluster configuration object does not contain Schema Registry configuration.");
            RegisterAvroSchema(validateOnly, clusterConfig.SchemaRegistry, topicName, schema, "registerAvroSchema");
        }

        /// <summary>
        /// Throws for blank JSON or a missing registry URL before the shared topic-based path.
        /// </summary>
        [Obsolete("Replaced by RegisterSchema")]
        public void RegisterAvroSchemaCO(bool validateOnly, string schemaConfigJson, string topicName, string schema)
        {
            if (string.IsNullOrWhiteSpace(schemaConfigJson))
                throw new ApplicationException($"registerAvroSchema: Schema Registry configuration object is required.");

            var schemaConfig = JsonConvert.DeserializeObject<KafkaClusterSchemaRegistryConfiguration>(schemaConfigJson);
            if (string.IsNullOrWhiteSpace(schemaConfig?.SchemaRegistryUrl))
                throw new ApplicationException($"registerAvroSchema: invalid Schema Registry configuration object.");

            RegisterAvroSchema(validateOnly, schemaConfig, topicName, schema, "registerAvroSchema");

        }

        /// <summary>
        /// Validates topic name and schema text in both modes. In validate mode the text is stored
        /// under the subject derived from the topic, so later validated reads of that topic return
        /// it without a live fetch.
        /// </summary>
        [Obsolete("Replaced by RegisterSchema")]
        private void RegisterAvroSchema(bool validateOnly, KafkaClusterSchemaRegistryConfiguration schemaConfig, string topicName, string schema, string method)
        {
            ValidateTopicName(topicName, method);
            ValidateAvroSchema(schema, method);

            if (validateOnly)
            {
                SchemaRegistryInfo schemaRegistry = EnsureSchemaRegistryInLocalList(schemaConfig, method);
                var subject = _mgmtClient.SchemaSubjectFromTopic(topicName);
                schemaRegistry.Schemas[subject] = schema;
            }
            else
            {
                _mgmtClient.RegisterAvroSchemaAsync(schemaConfig, topicName, schema).Wait();
            }
        }

        /// <summary>
        /// Resolves the cluster by name, then runs the shared search.
        /// </summary>
        public string Search(bool validateOnly, string clusterName, string topicName, bool useSchema, int maxResults, FilterFunctionCallback filter
            , DateTime? minTimestamp, DateTime? maxTimestamp, string partsOffsetJson, bool collectResults, bool ascending)
        {
            var clusterConfig = GetClusterConfigObject(clusterName, "topic.search");
            return Search(validateOnly, clusterConfig, topicName, useSchema, maxResults, filter, minTimestamp, maxTimestamp, partsOffsetJson, collectResults, ascending);
        }

        /// <summary>
        /// JSON-configuration form of the search.
        /// </summary>
        public string SearchCO(bool validateOnly, string clusterConfigJson, string topicName, bool useSchema, int maxResults, FilterFunctionCallback filter
            , DateTime? minTimestamp, DateTime? maxTimestamp, string partsOffsetJson, bool collectResults, bool ascending)
        {
            var clusterConfig = ConvertToClusterConfigObject(clusterConfigJson, "topic.search");
            return Search(validateOnly, clusterConfig, topicName, useSchema, maxResults, filter, minTimestamp, maxTimestamp, partsOffsetJson, collectResults, ascending);
        }

        /// <summary>
        /// Validate mode only checks that the topic exists in the simulated cluster and returns
        /// "[]". Real mode computes read boundaries from optional per-partition offsets and
        /// timestamps, then streams filtered messages, collecting them only when collectResults is
        /// true.
        /// </summary>
        private string Search(bool validateOnly, KafkaClusterConfiguration clusterConfig, string topicName, bool useSchema, int maxResults, FilterFunctionCallback filter
            , DateTime? minTimestamp, DateTime? maxTimestamp, string partsOffsetJson, bool collectResults, bool ascending)
        {
            ValidateTopicName(topicName, "topic.search");

            var foundMessages = new List<MessageContext>();

            if (validateOnly)
            {
                var cluster = EnsureClusterMetadataInLocalList(clusterConfig, "topic.search");
                var topic = cluster.Topics.FirstOrDefault(t => t.Topic == topicName);
                if (topic == null)
                {
                    throw new ApplicationException($"search: Topic '{topicName}' not found.");
                }
            }
            else
            {
                List<PartitionOffsetsRequest> parts = null;
                if (!string.IsNullOrWhiteSpace(partsOffsetJson))
                {
                    // Script bounds are inclusive on both ends while the request's high offset is
                    // exclusive, so MinOffset 10 and MaxOffset 19 become OffsetLow 10 and
                    // OffsetHighExcl 20.
                    parts = JsonConvert.DeserializeObject<List<PartitionOffsetBounds>>(partsOffsetJson)
                        .Select(p => new PartitionOffsetsRequest() { PartitionId = p.PartitionId, OffsetHighExcl = p.MaxOffset + 1, OffsetLow = p.MinOffset }).ToList();
                }
                var boundaries = _topicClient.GetTopicBoundariesAsync(clusterConfig, topicName, parts, minTimestamp, maxTimestamp, false, CancellationToken).Result;
                // With collectResults false the filter still runs over the messages, but the
                // callback keeps nothing and the result is "[]".
                _topicClient.ReadFilteredMessagesFromTopicAsync(clusterConfig, topicName, boundaries, ascending, filter
                            , maxResults, useSchema
                            , (ctx) => { if (collectResults) foundMessages.Add(ctx); }
                            , CancellationToken).Wait();
            }
            return ConvertToResultsJson(foundMessages);
        }

        /// <summary>
        /// Projects each message to a flat object; keys become arrays of numbers rather than
        /// Json.NET's default base64 string for byte arrays, and payloads are embedded as parsed
        /// JSON where possible.
        /// </summary>
        private string? ConvertToResultsJson(List<MessageContext>? results)
        {
            if (results == null)
                return null;

            return JsonConvert.SerializeObject(results.Select(r => new
            {
                ts = r.Timestamp,
                topic = r.Topic,
                partition = r.Partition,
                offset = r.Offset,
                schemaId = r.SchemaId,
                schemaType = r.SchemaType,
                key = r.Key?.Select(k => (long)k)?.ToArray(),
                headers = r.Headers,
                payload = ParseMessage(r.Message)
            }).ToList(), Formatting.None);
        }

        /// <summary>
        /// A payload that parses as JSON, such as {"a":1}, is embedded as a nested object; a blank
        /// payload or one that fails to parse, such as hello, is returned as the original string.
        /// </summary>
        private static object ParseMessage(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return message;
            try
            {
                return JsonConvert.DeserializeObject(message);
            }
            catch
            {
                return message;
            }
        }

        /// <summary>
        /// Forwards the string unchanged to ProcessProgressReport; with no handler assigned the
        /// call throws NullReferenceException.
        /// </summary>
        public void ReportProgress(string messageJson)
        {
            ProcessProgressReport(messageJson);
        }

        /// <summary>
        /// Wraps one deserialized message context in a one-item list and shares the batch publish
        /// path.
        /// </summary>
        public void PublishMessage(bool validateOnly, string clusterName, string topicName, string msgCtxJson, bool useSchema
            , string? optionsJson)
        {
            var clusterConfig = GetClusterConfigObject(clusterName, "publishMessage");

            var msgCtx = JsonConvert.DeserializeObject<PublishingMessageContext>(msgCtxJson);

            PublishMessages(validateOnly, clusterConfig, topicName, new List<PublishingMessageContext>() { msgCtx }, useSchema, optionsJson);
        }

        public void PublishMessageCO(bool validateOnly, string clusterConfigJson, string topicName, string msgCtxJson, bool useSchema
            , string? optionsJson)
        {
            var clusterConfig = ConvertToClusterConfigObject(clusterConfigJson, "publishMessage");

            var msgCtx = JsonConvert.DeserializeObject<PublishingMessageContext>(msgCtxJson);

            PublishMessages(validateOnly, clusterConfig, topicName, new List<PublishingMessageContext>() { msgCtx }, useSchema, optionsJson);
        }

        /// <summary>
        /// Deserializes an array of message contexts and publishes them as one batch.
        /// </summary>
        public void PublishMessages(bool validateOnly, string clusterName, string topicName, string msgCtxArrJson, bool useSchema
            , string? optionsJson)
        {
            var clusterConfig = GetClusterConfigObject(clusterName, "publishMessage");

            var msgCtxArr = JsonConvert.DeserializeObject<PublishingMessageContext[]>(msgCtxArrJson);

            PublishMessages(validateOnly, clusterConfig, topicName, msgCtxArr, useSchema, optionsJson);
        }

        /// <summary>
        /// JSON-configuration form of the batch publish.
        /// </summary>
        public void PublishMessagesCO(bool validateOnly, string clusterConfigJson, string topicName, string msgCtxArrJson, bool useSchema
            , string? optionsJson)
        {
            var clusterConfig = ConvertToClusterConfigObject(clusterConfigJson, "publishMessage");

            var msgCtxArr = JsonConvert.DeserializeObject<PublishingMessageContext[]>(msgCtxArrJson);

            PublishMessages(validateOnly, clusterConfig, topicName, msgCtxArr, useSchema, optionsJson);
        }

        /// <summary>
        /// Converts each context's header and key JSON, builds one request from the options, and
        /// always calls the topic client, which receives the validateOnly flag in the request.
        /// </summary>
        private void PublishMessages(bool validateOnly, KafkaClusterConfiguration clusterConfig, string topicName, IEnumerable<PublishingMessageContext> msgCtxArr, bool useSchema
                , string optionsJson)
        {
            ValidateTopicName(topicName, "publishMessage");

            var messages = msgCtxArr.Select(c => new PublishMessage()
            {
                MessageJson = c.MessageJson,
                Partition = c.Partition,
                Headers = ExtractHeaders(c.HeadersJson),
                Key = ExtractKey(c.KeyJson)
            }).ToList();

            PublishRequest request = ConvertToPublishRequest(topicName, useSchema, optionsJson, validateOnly);

            // A missing topic in validate mode is only remembered here and thrown after the client
            // call, so the client's own validation runs first and any error it raises is the one
            // the script sees.
            ValidationException validateResult = null;
            if (validateOnly)
            {
                var cluster = EnsureClusterMetadataInLocalList(clusterConfig, "publishMessage");
                var topic = cluster.Topics.FirstOrDefault(t => t.Topic == topicName);
                if (topic == null)
                {
                    validateResult = new ValidationException($"publish: Topic '{topicName}' not found. Depending on broker settings it may be automatically created.");
                }
            }

            _topicClient.PublishMessagesAsync(clusterConfig, request, messages).Wait();

            if (validateResult != null)
                throw validateResult;
        }

        /// <summary>
        /// Blank options give defaults: no schema id or subject, strategy None, no partition, no
        /// compression. Compression type is parsed case-sensitively, so "Gzip" is accepted and
        /// "gzip" throws.
        /// </summary>
        private PublishRequest ConvertToPublishRequest(string topicName, bool useSchema, string optionsJson, bool validateOnly)
        {
            PublishingOptions options;
            if (string.IsNullOrWhiteSpace(optionsJson))
            {
                options = new PublishingOptions()
                {
                    SchemaId = null,
                    SchemaSubject = null,
                    SubjectNameStrategy = "None",
                    PartitionId = null,
                    CompressionLevel = null,
                    CompressionType = "None",
                };
            }
            else
            {
                options = JsonConvert.DeserializeObject<PublishingOptions>(optionsJson);
            }

            var result = new PublishRequest()
            {
                ValidateOnly = validateOnly,
                Topic = topicName,
                UseSchema = useSchema,
                SchemaId = options.SchemaId,
                SchemaSubject = options.SchemaSubject,
                SubjectNameStrategy = ToSubjectNameStrategyEx(options.SubjectNameStrategy),
                PartitionId = options.PartitionId,
                ProducerCompressionLevel = options.CompressionLevel,
            };
            if (string.IsNullOrWhiteSpace(options.CompressionType))
                result.ProducerCompressionType = CompressionType.None;
            else
            {
                if (Enum.TryParse(options.CompressionType, out CompressionType compType))
                    result.ProducerCompressionType = compType;
                else
                    throw new ApplicationException($"Unknoown Compression Type '{options.CompressionType}'. Allowed values: 'None', 'Gzip', 'Snappy', 'Lz4', 'Zstd'.");
            }
            return result;
        }

        /// <summary>
        /// Matches names case-insensitively, for example "topicrecord" gives TopicRecord; null,
        /// blank or unknown names give None.
        /// </summary>
        private static SubjectNameStrategyEx ToSubjectNameStrategyEx(string subjectNameStrategy)
        {
            if ("Topic".Equals(subjectNameStrategy, StringComparison.OrdinalIgnoreCase))
                return SubjectNameStrategyEx.Topic;
            if ("Record".Equals(subjectNameStrategy, StringComparison.OrdinalIgnoreCase))
                return SubjectNameStrategyEx.Record;
            if ("TopicRecord".Equals(subjectNameStrategy, StringComparison.OrdinalIgnoreCase))
                return SubjectNameStrategyEx.TopicRecord;
            return SubjectNameStrategyEx.None;
        }

        /// <summary>
        /// Expects a JSON object of string keys and values and encodes each value as UTF-8. The
        /// projection is lazy, so a null value makes GetBytes throw only when the headers are
        /// enumerated.
        /// </summary>
        private IEnumerable<MessageHeader>? ExtractHeaders(string headersJson)
        {
            if (string.IsNullOrWhiteSpace(headersJson))
                return null;

            var headers = JsonConvert.DeserializeObject<Dictionary<string, string>>(headersJson);
            return headers.Select(h => new MessageHeader() { Key = h.Key, Value = System.Text.Encoding.UTF8.GetBytes(h.Value) });
        }

        /// <summary>
        /// A blank key gives null; otherwise Json.NET reads the text as a byte array, for example
        /// from a base64 string.
        /// </summary>
        private byte[] ExtractKey(string keyJson)
        {
            if (string.IsNullOrWhiteSpace(keyJson))
                return null;

            return JsonConvert.DeserializeObject<byte[]>(keyJson);
        }

        /// <summary>
        /// Resolves the cluster by name, then builds per-partition statistics through the shared
        /// path.
        /// </summary>
        public string GetTopicStats(bool validateOnly, string clusterName, string topicName)
        {
            var clusterConfig = GetClusterConfigObject(clusterName, "topic.getStats");
            return GetTopicStats(validateOnly, clusterConfig, topicName);
        }

        /// <summary>
        /// JSON-configuration form of GetTopicStats.
        /// </summary>
        public string GetTopicStatsCO(bool validateOnly, string clusterConfigJson, string topicName)
        {
            var clusterConfig = ConvertToClusterConfigObject(clusterConfigJson, "topic.getStats");
            return GetTopicStats(validateOnly, clusterConfig, topicName);
        }

        /// <summary>
        /// Validate mode only checks that the topic exists in the simulated cluster and returns
        /// "[]"; real mode reads per-partition boundaries over the whole topic.
        /// </summary>
        private string GetTopicStats(bool validateOnly, KafkaClusterConfiguration clusterConfig, string topicName)
        {
            ValidateTopicName(topicName, "topic.getStats");

            List<SearchBoundaries> boundaries;

            if (validateOnly)
            {
                var cluster = EnsureClusterMetadataInLocalList(clusterConfig, "topic.getStats");
                var topic = cluster.Topics.FirstOrDefault(t => t.Topic == topicName);
                if (topic == null)
                    throw new ApplicationException($"topic.getStats: Topic '{topicName}' not found.");

                boundaries = new List<SearchBoundaries>();
            }
            else
            {
                boundaries = _topicClient.GetTopicBoundariesAsync(clusterConfig, topicName, null, null, null, true, CancellationToken).Result;
            }

            // Reports one entry per partition. When the low offset exceeds the high one, the high
            // offset is reported as the start, so LowIncl 5 and HighIncl 4 give startOffset 4 and
            // endOffset 4.
            return JsonConvert.SerializeObject(boundaries.Select(b => new 
            { 
                partition = b.PartitionId,
                startTimestamp = b.LowInclTimestamp,
                startOffset = (b.LowIncl!=null && b.HighIncl!=null && b.LowIncl.Value>b.HighIncl.Value) ? b.HighIncl : b.LowIncl,
                endTimestamp = b.HighInclTimestamp,
                endOffset = b.HighIncl
            }).ToList(), Formatting.None);
        }

        /// <summary>
        /// Blocks for the given number of milliseconds, with the fraction cut off by the int cast,
        /// so 1500.9 waits 1500 ms. -1 waits indefinitely, values below -1 make Task.Delay throw,
        /// and the connector's CancellationToken is not observed.
        /// </summary>
        public void Delay(double time)
        {
            Task.Delay((int)time).Wait();
        }
    }
}
