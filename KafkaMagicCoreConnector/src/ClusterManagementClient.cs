/*
 * Runs cluster and Schema Registry management operations on top of Confluent.Kafka admin and
 * consumer clients and a Schema Registry client. Each Kafka operation builds an admin client or
 * consumer from the configuration, uses it and disposes it, and metadata and watermark queries
 * share one 15-second timeout. Schema reads and registrations go through
 * DoubleCachedSchemaRegistryClient.GetClient, keyed by the SchemaRegistryConfig that
 * GetSchemaConfig builds. Compatibility and deletion calls instead use a RestService made from the
 * raw registry configuration, and deletions then clear the cached client for that configuration.
 * Cluster metadata is enriched by flagging topics whose "<topic>-value" subject exists in the
 * registry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Confluent.Kafka;
using Confluent.Kafka.Admin;
using Confluent.SchemaRegistry;
using KafkaMagic.Core.Connector.Interfaces;
using NJsonSchema;
using KafkaMagic.Core.Connector.SchemaClient;
using KafkaMagic.Core.Types;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Config;
using SchemaType = Confluent.SchemaRegistry.SchemaType;

namespace KafkaMagic.Core.Connector;

public class ClusterManagementClient : IClusterManagementClient
{
    /// <summary>
    /// Bounds GetMetadata and QueryWatermarkOffsets. FixLowOffset does not use it and has its own
    /// 1-second consume timeout.
    /// </summary>
    private readonly TimeSpan _mgmtTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Reports failures through the result instead of throwing, using only the base exception's
    /// message. The registry is probed only when a URL is set, so a blank URL counts as a full
    /// success.
    /// </summary>
    public async Task<VerificationResult> VerifyClusterConnectionAsync(KafkaClusterConfiguration config)
    {
        OperationStatus status;
        string message;
        try
        {
            using (var adminClient =
                new AdminClientBuilder(
                        config.GetAdminConfig())
                    .Build())
            {
                // The metadata is thrown away: the call is only a connectivity probe that throws
                // when the brokers can't be reached in time.
                adminClient.GetMetadata(_mgmtTimeout);
            }
            status = OperationStatus.OK;
            message = "Successfully connected to the cluster.";

            // check schema registry connectivity
            if (!string.IsNullOrWhiteSpace(config.SchemaRegistry?.SchemaRegistryUrl))
            {
                try
                {
                    var schemaClient =
                        DoubleCachedSchemaRegistryClient.GetClient(GetSchemaConfig(config.SchemaRegistry));
                    await schemaClient.GetAllSubjectsAsync();
                    message += " Validated connection to Schema Registry.";
                }
                catch (Exception e)
                {
                    // A registry failure replaces the whole message instead of appending to it,
                    // and turns the overall status to Failed even though the cluster connected.
                    status = OperationStatus.Failed;
                    message = "Connected to the cluster. Failed connecting to Schema Registry at '" +
                              config.SchemaRegistry?.SchemaRegistryUrl + "': " + e.GetBaseException().Message;
                }
            }
        }
        catch (Exception e)
        {
            status = OperationStatus.Failed;
            message = "Failed connecting to the cluster: " + e.GetBaseException().Message;
        }

        return new VerificationResult
        {
            Result = status, Message = message
        };
    }

    /// <summary>
    /// Runs synchronously and wraps its result in a completed task. The elapsed time includes
    /// building the consumer as well as the watermark query.
    /// </summary>
    public Task<VerificationResult> VerifyTopicConnectionAsync(KafkaClusterConfiguration config, string topicName)
    {
        OperationStatus status;
        string message;
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            // The error handler turns any error the client reports into an ApplicationException
            // carrying its reason.
            using var consumer =
                new ConsumerBuilder<Null,string>(config.GetConsumerConfig())
                    .SetErrorHandler((_, er) => throw new ApplicationException(er.Reason))
                    .Build();
            // Only partition 0 is queried, which is enough to show the topic can be reached.
            consumer.QueryWatermarkOffsets(new TopicPartition(topicName, new Partition(0)), _mgmtTimeout);
            sw.Stop();
            status = OperationStatus.OK;
            message = $"Successfully connected to the topic '{topicName}' in {sw.ElapsedMilliseconds} ms";
        }
        catch (Exception e)
        {
            sw.Stop();
            status = OperationStatus.Failed;
            message =
                $"Failed connecting to the topic '{topicName}': {e.GetBaseException().Message} (Elapsed time: {sw.ElapsedMilliseconds} ms)";
        }

        return Task.FromResult(new VerificationResult
        {
            Result = status, Message = message
        });
    }

    /// <summary>
    /// Exceptions are not caught here and reach the caller. Topics are flagged by comparing subject
    /// names only, so a topic is marked IsAvro whatever schema type its value subject holds.
    /// </summary>
    public async Task<ClusterMetadata> GetClusterMetadataAsync(KafkaClusterConfiguration config)
    {
        using var adminClient =
            new AdminClientBuilder(config.GetAdminConfig()).Build();
        var result = adminClient.GetMetadata(_mgmtTimeout).ToClusterMetadata();

        if (!string.IsNullOrWhiteSpace(config.SchemaRegistry?.SchemaRegistryUrl))
        {
            // Skips the registry call entirely when there are no topics to flag.
            if (result?.Topics?.Any() == true)
            {
                var subjects = await GetAllSchemaSubjectsAsync(config.SchemaRegistry);
                foreach (var subject in subjects)
                {
                    // Uses the topic-name strategy, so topic "orders" matches subject
                    // "orders-value"; key subjects never match. Each subject scans the whole topic
                    // list.
                    var topic = result.Topics.FirstOrDefault(t 
                        => SubjectNameStrategy.Topic.ConstructValueSubjectName(t.Topic) == subject);
                    if (topic != null) topic.IsAvro = true;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Fetches full cluster metadata on every call. A missing topic throws ApplicationException, so
    /// null is never returned despite the nullable type.
    /// </summary>
    public async Task<ClusterTopicMetadata?> GetTopicMetadataAsync(KafkaClusterConfiguration config, string topic)
    {
        var clusterMetadata = await GetClusterMetadataAsync(config);
        var topicMeta = clusterMetadata.Topics.FirstOrDefault(t => t.Topic == topic);
        if (topicMeta == null) throw new ApplicationException("Topic '" + topic + "' not found.");
        return topicMeta;
    }

    /// <summary>
    /// Null or empty partition ids give an empty list. Without getOffsetBoundaries the broker is
    /// not queried, and each partition gets the open range 0 to long.MaxValue.
    /// </summary>
    public TopicPartitions GetTopicPartitionsOffsets(KafkaClusterConfiguration config, string topic,
        IEnumerable<int>? partitionIds, bool getOffsetBoundaries)
    {
        if (partitionIds == null || !partitionIds.Any())
            return new TopicPartitions { Topic = topic, Partitions = new List<PartitionOffsets>() };

        var tpPartitions = partitionIds.Select(p => new TopicPartition(topic, new Partition(p))).ToList();

        using var topicConsumer = new ConsumerBuilder<byte[], byte[]>(config.GetConsumerConfig()).Build();

        if (getOffsetBoundaries)
        {
            var cpos = new ConcurrentBag<PartitionOffsets>();
            // The partitions are queried in parallel on the one shared consumer. The ConcurrentBag
            // means the resulting list is not in the order of partitionIds.
            Parallel.ForEach(tpPartitions, tpPtn =>
            {
                var wo = topicConsumer.QueryWatermarkOffsets(tpPtn, _mgmtTimeout);
                cpos.Add(new PartitionOffsets
                {
                    PartitionId = tpPtn.Partition.Value,
                    OffsetLow = wo.Low.Value,
                    // exclusive high
                    OffsetHighExcl =wo.High.Value
                });
            });
            var pos = cpos.ToList();

            // Runs after all watermarks are collected, because it needs every partition's low
            // offset to decide whether to act.
            FixLowOffset(topic, topicConsumer, pos);
            return new TopicPartitions { Topic = topic, Partitions = pos };
        }

        // no offsets
        return new TopicPartitions { Topic = topic, Partitions = tpPartitions.Select(tpPtn => new PartitionOffsets
        {
            PartitionId = tpPtn.Partition.Value,
            OffsetLow = 0,
            OffsetHighExcl = long.MaxValue
        }).ToList() };
    }

    /// <summary>
    /// Acts only when every partition reports a low watermark of 0 or less; if any partition has a
    /// positive low, none are changed. For each non-empty partition it assigns offset 0 and
    /// consumes one message; if one arrives, its offset becomes the low. Example: low 0, high 50,
    /// earliest retained message at 20 gives low 20. A timeout returns null and leaves the low as
    /// it was.
    /// </summary>
    private static void FixLowOffset(string topic, IConsumer<byte[], byte[]> topicConsumer, List<PartitionOffsets> pos)
    {
        var consumeTimeoutMs = 1000;
        if (pos.All(po => po.OffsetLow <= 0)) // if zero and some messages in partition - this is wrong
        {
            // if Consume succeeds, set low offset
            foreach( var po in pos.Where(po => po.OffsetHighExcl > 0).ToList()) {
                // Each Assign replaces the previous assignment, so only the current partition is
                // read.
                topicConsumer.Assign(new TopicPartitionOffset(topic, new Partition(po.PartitionId),
                    new Offset(0)));
                var res = topicConsumer.Consume(consumeTimeoutMs);
                // The PartitionOffsets objects are changed in place, which updates the list the
                // caller returns.
                if (res != null) po.OffsetLow = res.Offset.Value;
            }
        }
    }

    /// <summary>
    /// With validateOnly the broker only checks the request and creates nothing. The result is
    /// always true; failures surface as exceptions from CreateTopicsAsync.
    /// </summary>
    public async Task<bool> CreateTopicAsync(KafkaClusterConfiguration config, string topic, int numPartitions, short replicationFactor,
        bool validateOnly)
    {
        using var adminClient = new AdminClientBuilder(config.GetAdminConfig()).Build();
        var newTopic = new TopicSpecification {
            Name = topic, NumPartitions = numPartitions, ReplicationFactor = replicationFactor, 
            ReplicasAssignments = null
        };
        var opts = new CreateTopicsOptions
        {
            ValidateOnly = validateOnly
        };
        // Replica placement is left to the broker, because ReplicasAssignments is null.
        await adminClient.CreateTopicsAsync(new [] { newTopic }, opts);
        return true;
    }

    /// <summary>
    /// Returns true once DeleteTopicsAsync completes; failures arrive as exceptions.
    /// </summary>
    public async Task<bool> DeleteTopicAsync(KafkaClusterConfiguration config, string topic)
    {
        using var adminClient = new AdminClientBuilder(config.GetAdminConfig()).Build();
        await adminClient.DeleteTopicsAsync(new [] { topic });
        return true;
    }

    /// <summary>
    /// The error flag makes any call to this method a compile error. Its subject comes from
    /// SchemaSubjectFromTopic.
    /// </summary>
    [Obsolete("Use CreateSchemaAsync and provide subject instead of topic name", true)]
    public async Task<int> RegisterAvroSchemaAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, string topicName,
        string schema)
    {
        var schemaClient = DoubleCachedSchemaRegistryClient.GetClient(GetSchemaConfig(schemaConfig));
        var subjectName = SchemaSubjectFromTopic(topicName);
        return await schemaClient.RegisterSchemaAsync(subjectName, schema, false);
    }

    /// <summary>
    /// Also marked obsolete with the error flag. A null version fetches the latest registered
    /// schema for the derived subject.
    /// </summary>
    [Obsolete("Use GetSchemaAsync and provide subject instead of topic name", true)]
    public async Task<string> GetAvroSchemaAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, string topicName,
        int? version = null)
    {
        var schemaClient = DoubleCachedSchemaRegistryClient.GetClient(GetSchemaConfig(schemaConfig));
        var subjectName = SchemaSubjectFromTopic(topicName);
        if (version != null)
        {
            var schemaResponse = await schemaClient.GetRegisteredSchemaAsync(subjectName, (int)version);
            return schemaResponse.SchemaString;
        }
        else
        {
            var schemaResponse = await schemaClient.GetLatestSchemaAsync(subjectName);
            return schemaResponse.SchemaString;
        }
    }

    public async Task<RegisteredSchema> GetSchemaAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject,
        int? version = null)
    {
        var schemaClient = DoubleCachedSchemaRegistryClient.GetClient(GetSchemaConfig(schemaConfig));
        if (version != null)
        {
            return await schemaClient.GetRegisteredSchemaAsync(subject, (int)version);
        }
        else
        {
            return await schemaClient.GetLatestSchemaAsync(subject);
        }
    }

    /// <summary>
    /// A lookup by id gives no subject or version, so the result is built with an empty subject and
    /// version 0.
    /// </summary>
    public async Task<RegisteredSchema> GetSchemaAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, int id)
    {
        var schemaClient = DoubleCachedSchemaRegistryClient.GetClient(GetSchemaConfig(schemaConfig));
        var schemaResponse = await schemaClient.GetSchemaAsync(id, null);
        return new RegisteredSchema("", 0, id, schemaResponse.SchemaString, schemaResponse.SchemaType, schemaResponse.References);
    }

    public async Task<List<string>> GetAllSchemaSubjectsAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig)
    {
        // A blank URL returns an empty list without building a client.
        if (string.IsNullOrWhiteSpace(schemaConfig.SchemaRegistryUrl)) return new List<string>();

        var schemaClient = DoubleCachedSchemaRegistryClient.GetClient(GetSchemaConfig(schemaConfig));
        return await schemaClient.GetAllSubjectsAsync();
    }
    
    public async Task<List<int>> GetSchemaSubjectVersionsAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject)
    {
        var schemaClient = DoubleCachedSchemaRegistryClient.GetClient(GetSchemaConfig(schemaConfig));
        return await schemaClient.GetSubjectVersionsAsync(subject);
    }

    /// <summary>
    /// The schema fetch and the compatibility lookup run at the same time. Task.WhenAll rethrows if
    /// either fails, so no partial result is returned.
    /// </summary>
    public async Task<SchemaDataResponse?> GetSchemaDataAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject,
        int? version)
    {
        var schemaClient = DoubleCachedSchemaRegistryClient.GetClient(GetSchemaConfig(schemaConfig));

        Task<RegisteredSchema> schemaTask;
        if (version != null)
            schemaTask = schemaClient.GetRegisteredSchemaAsync(subject, (int)version);
        else
            schemaTask = schemaClient.GetLatestSchemaAsync(subject);

        var compatibilityTask = GetSchemaCompatibilityAsync(schemaConfig, subject);

        await Task.WhenAll(schemaTask, compatibilityTask);

        var result = schemaTask.Result;
        if (result == null) return null;

        return new SchemaDataResponse()
        {
            Id = result.Id,
            Subject = result.Subject,
            Version = result.Version,
            SchemaType = result.SchemaType.ToString(),
            Schema = result.SchemaString,
            Compatibility = compatibilityTask.Result,
            ReferencedSchemas = result.References.Select(s => new SchemaRefData()
            {
                Subject = s.Subject,
                Name = s.Name,
                Version = s.Version
            }).ToList()
        };
    }

    /// <summary>
    /// Local parsing runs only for the exact strings "Avro" and "Json" and throws on bad syntax.
    /// Any other type goes straight to the registry compatibility check for the subject.
    /// </summary>
    public async Task<bool> ValidateSchema(KafkaClusterSchemaRegistryConfiguration schemaConfig,
        string subject, string schema, string schemaType)
    {
        if(schemaType == "Avro") Avro.Schema.Parse(schema);
        else if (schemaType == "Json") await JsonSchema.FromJsonAsync(schema);
        
        var schemaClient = DoubleCachedSchemaRegistryClient.GetClient(GetSchemaConfig(schemaConfig));
        var schemaObj = MakeSchemaObject(schema, schemaType);
        return await schemaClient.IsCompatibleAsync(subject, schemaObj);
    }

    private static Schema MakeSchemaObject(string schema, string schemaType)
    {
        // Enum.Parse is case-sensitive here, so "avro" or an unknown name throws ArgumentException
        // before the registry is contacted.
        return new Schema(schema, Enum.Parse<SchemaType>(schemaType));
    }

    /// <summary>
    /// The compatibility string is matched ignoring case. An empty or unknown value leaves the
    /// subject's level as it was. The level is set before registering, so it stays changed even if
    /// registration fails. Returns the registry's schema id.
    /// </summary>
    public async Task<int> CreateSchemaAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig,
        string subject, string schema, string schemaType, string compatibility)
    {
        if (!string.IsNullOrEmpty(compatibility) && Enum.TryParse(compatibility, true, out SchemaCompatibility sc))
        {
            await SetSchemaCompatibilityAsync(schemaConfig, subject, sc);
        }
        
        var schemaClient = DoubleCachedSchemaRegistryClient.GetClient(GetSchemaConfig(schemaConfig));
        var schemaObj = MakeSchemaObject(schema, schemaType);
        return await schemaClient.RegisterSchemaAsync(subject, schemaObj, false);
    }

    public async Task SetSchemaCompatibilityAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject,
        SchemaCompatibility schemaCompatibility)
    {
        // Uses a fresh RestService instead of the cached client.
        var schemaClient = new SchemaClient.RestService(schemaConfig);
        await schemaClient.SetCompatibilityAsync(subject, schemaCompatibility);
    }
    
    /// <summary>
    /// Any SchemaRegistryException from the subject-level lookup falls back to the registry's
    /// global compatibility level.
    /// </summary>
    public async Task<SchemaCompatibility> GetSchemaCompatibilityAsync(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject)
    {
        var sr = new SchemaClient.RestService(schemaConfig);
        try
        {
            return await sr.GetCompatibilityAsync(subject);
        }
        catch (SchemaRegistryException)
        {
            return await sr.GetGlobalCompatibilityAsync();
        }
    }

    /// <summary>
    /// The version, null included, is passed straight to RestService. The cached client is cleared
    /// only after the deletion succeeds, since a failure throws first.
    /// </summary>
    public async Task<List<int>> DeleteSchemaVersion(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject, int? version)
    {
        var sr = new SchemaClient.RestService(schemaConfig);
        var deleted = await sr.DeleteSchemaVersion(subject, version);
        DoubleCachedSchemaRegistryClient.ClearCachedClient(GetSchemaConfig(schemaConfig));
        return deleted;
    }
    
    /// <summary>
    /// Like DeleteSchemaVersion, this clears the cached client only once the deletion call has
    /// returned.
    /// </summary>
    public async Task<List<int>> DeleteSchemaPermanent(KafkaClusterSchemaRegistryConfiguration schemaConfig, string subject)
    {
        var sr = new SchemaClient.RestService(schemaConfig);
        var deleted = await sr.DeleteSchemaPermanent(subject);
        DoubleCachedSchemaRegistryClient.ClearCachedClient(GetSchemaConfig(schemaConfig));
        return deleted;
    }

    public string SchemaSubjectFromTopic(string topicName)
    {
        // For example, "orders" becomes "orders-value".
        return topicName + "-value";
    }

    /// <summary>
    /// Unset values default to 1000 cached schemas and a 30000 ms timeout, and the SSL paths and
    /// password default to empty strings. The credentials source is cast from one enum type to the
    /// other by numeric value, so both enums must keep the same values.
    /// </summary>
    public static SchemaRegistryConfig GetSchemaConfig(KafkaClusterSchemaRegistryConfiguration schemaConfig)
    {
        return new SchemaRegistryConfig
        {
            Url = schemaConfig.SchemaRegistryUrl,
            BasicAuthUserInfo = schemaConfig.SchemaRegistryBasicAuthUserInfo,
            BasicAuthCredentialsSource =
                (Confluent.SchemaRegistry.AuthCredentialsSource?)schemaConfig.SchemaRegistryBasicAuthCredentialsSource,
            EnableSslCertificateVerification = schemaConfig.EnableSslCertificateVerification,
            MaxCachedSchemas = schemaConfig.SchemaRegistryMaxCachedSchemas ?? 1000,
            RequestTimeoutMs = schemaConfig.SchemaRegistryRequestTimeoutMs ?? 30000,
            SslCaLocation = schemaConfig.SslCaLocation ?? "",
            SslKeystoreLocation = schemaConfig.SslKeystoreLocation ?? "",
            SslKeystorePassword = schemaConfig.SslKeystorePassword ?? "",
        };
    }
}
