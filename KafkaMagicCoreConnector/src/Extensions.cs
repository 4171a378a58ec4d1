/*
 * Turns the application's cluster settings into Confluent.Kafka admin, consumer and producer
 * settings and Schema Registry settings, and turns the library's cluster metadata and message
 * headers into the application's own types or back. The admin, consumer and producer builders each
 * copy a different set of fields from KafkaClusterConfiguration, and all three pass the SASL
 * username only when a mechanism other than GSSAPI is chosen. The producer path ends in
 * SetProducerCompression, which picks the codec and checks the level against that codec's range
 * before storing it. Metadata flows from ToClusterMetadata into the broker and topic converters,
 * and the topic converter calls the partition converter for each topic. Nothing is shared between
 * calls; each one builds new objects from its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Confluent.Kafka;
using Confluent.SchemaRegistry;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types.Query;
using Acks = Confluent.Kafka.Acks;
using AuthCredentialsSource = Confluent.SchemaRegistry.AuthCredentialsSource;
using BrokerAddressFamily = Confluent.Kafka.BrokerAddressFamily;
using CompressionType = KafkaMagic.Core.Types.Query.CompressionType;
using PartitionAssignmentStrategy = Confluent.Kafka.PartitionAssignmentStrategy;
using SaslMechanism = Confluent.Kafka.SaslMechanism;
using SecurityProtocol = Confluent.Kafka.SecurityProtocol;
using AutoOffsetReset = Confluent.Kafka.AutoOffsetReset;
using Metadata = Confluent.Kafka.Metadata;

namespace KafkaMagic.Core.Connector
{
    /// <summary>
    /// Has no fields, so each method depends only on its arguments and the methods can be called in
    /// any order.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Builds admin client settings by copying the connection, security, logging, socket and
        /// metadata settings one to one. Nullable enum settings stay null when unset, so the
        /// library's own default applies.
        /// </summary>
        public static AdminClientConfig GetAdminConfig(this KafkaClusterConfiguration config)
        {
            // The SASL username is copied only when a mechanism is set and it is not GSSAPI; with
            // no mechanism, or with GSSAPI, it is null even if the profile has one. The password
            // is copied in every case. The SaslMechanism cast goes from the project's enum to the
            // Confluent enum by underlying number, so the two enums must keep matching numeric
            // values.
            return new AdminClientConfig
            {
                BootstrapServers = config.BootstrapServers,
                SaslUsername = config.SaslMechanism != null && config.SaslMechanism != KafkaMagic.Core.Types.Config.SaslMechanism.Gssapi ? config.SaslUsername : null,
                Acks = config.Acks == null ? null : (Acks?)config.Acks.Value,
                BrokerAddressFamily = config.BrokerAddressFamily == null ? null : (BrokerAddressFamily?)config.BrokerAddressFamily.Value,
                SaslMechanism = config.SaslMechanism == null ? null : (SaslMechanism?)config.SaslMechanism.Value,
                SecurityProtocol = config.SecurityProtocol == null ? null : (SecurityProtocol?)config.SecurityProtocol.Value,
                SslCaLocation = config.SslCaLocation,
                ApiVersionFallbackMs = config.ApiVersionFallbackMs,
                SaslPassword = config.SaslPassword,
                LogConnectionClose = config.LogConnectionClose,
                InternalTerminationSignal = config.InternalTerminationSignal,
                ApiVersionRequest = config.ApiVersionRequest,
                ApiVersionRequestTimeoutMs = config.ApiVersionRequestTimeoutMs,
                BrokerVersionFallback = config.BrokerVersionFallback,
                SslCipherSuites = config.SslCipherSuites,
                SslCurvesList = config.SslCurvesList,
                SslSigalgsList = config.SslSigalgsList,
                SslKeyLocation = config.SslKeyLocation,
                SslKeyPassword = config.SslKeyPassword,
                SslCertificateLocation = config.SslCertificateLocation,
                SslCrlLocation = config.SslCrlLocation,
                SslKeystoreLocation = config.SslKeystoreLocation,
                SslKeystorePassword = config.SslKeystorePassword,
                SaslKerberosServiceName = config.SaslKerberosServiceName,
                SaslKerberosPrincipal = config.SaslKerberosPrincipal,
                SaslKerberosKinitCmd = config.SaslKerberosKinitCmd,
                SaslKerberosKeytab = config.SaslKerberosKeytab,
                SaslKerberosMinTimeBeforeRelogin = config.SaslKerberosMinTimeBeforeRelogin,
                LogThreadName = config.LogThreadName,
                LogQueue = config.LogQueue,
                StatisticsIntervalMs = config.StatisticsIntervalMs,
                ReconnectBackoffMaxMs = config.ReconnectBackoffMaxMs,
                ClientId = config.ClientId,
                MessageMaxBytes = config.MessageMaxBytes,
                MessageCopyMaxBytes = config.MessageCopyMaxBytes,
                ReceiveMessageMaxBytes = config.ReceiveMessageMaxBytes,
                MaxInFlight = config.MaxInFlight,
                TopicMetadataRefreshFastIntervalMs = config.TopicMetadataRefreshFastIntervalMs,
                MetadataMaxAgeMs = config.MetadataMaxAgeMs,
                TopicMetadataRefreshIntervalMs = config.TopicMetadataRefreshIntervalMs,
                TopicBlacklist = config.TopicBlacklist,
                SocketTimeoutMs = config.SocketTimeoutMs,
                SocketSendBufferBytes = config.SocketSendBufferBytes,
                SocketReceiveBufferBytes = config.SocketReceiveBufferBytes,
                SocketKeepaliveEnable = config.SocketKeepaliveEnable,
                SocketNagleDisable = config.SocketNagleDisable,
                SocketMaxFails = config.SocketMaxFails,
                BrokerAddressTtl = config.BrokerAddressTtl,
                ReconnectBackoffMs = config.ReconnectBackoffMs,
                TopicMetadataRefreshSparse = config.TopicMetadataRefreshSparse,
                PluginLibraryPaths = config.PluginLibraryPaths
            };
        }

        /// <summary>
        /// Builds consumer settings that give each call its own consumer group, start at the
        /// earliest offset and never commit or store offsets automatically. Because the group is
        /// new each time, no committed offsets exist for it, and the reset to Earliest decides
        /// where reading begins.
        /// </summary>
        public static ConsumerConfig GetConsumerConfig(this KafkaClusterConfiguration config)
        {
            // A blank or whitespace-only prefix becomes the empty string; any other prefix is
            // trimmed at both ends, so " audit- " becomes "audit-".
            var groupId = string.IsNullOrWhiteSpace(config.ConsumerGroupPrefix) ? "" : config.ConsumerGroupPrefix.Trim();

            // The "N" format gives 32 hex digits with no hyphens, so the prefix "audit-" yields a
            // group id such as "audit-" followed by those 32 digits. Auto commit and auto offset
            // store are both switched off here whatever the profile says, so reading through this
            // consumer leaves no offsets behind in the cluster.
            return new ConsumerConfig
            {
                GroupId = groupId + Guid.NewGuid().ToString("N"), // enforce unique consumer configuration
                BootstrapServers = config.BootstrapServers,
                SaslUsername = config.SaslMechanism != null && config.SaslMechanism != KafkaMagic.Core.Types.Config.SaslMechanism.Gssapi ? config.SaslUsername : null,
                EnableAutoCommit = false,
                BrokerVersionFallback = config.BrokerVersionFallback,
                ApiVersionFallbackMs = config.ApiVersionFallbackMs,
                SaslMechanism = config.SaslMechanism == null ? null : (SaslMechanism?)config.SaslMechanism.Value,
                SecurityProtocol = config.SecurityProtocol == null ? null : (SecurityProtocol?)config.SecurityProtocol.Value,
                SslCaLocation = config.SslCaLocation,
                SaslPassword = config.SaslPassword,
                AutoOffsetReset = AutoOffsetReset.Earliest,
                EnableAutoOffsetStore = false,
                AutoCommitIntervalMs = config.AutoCommitIntervalMs,
                CheckCrcs = config.CheckCrcs,
                ConsumeResultFields = config.ConsumeResultFields,
                CoordinatorQueryIntervalMs = config.CoordinatorQueryIntervalMs,
                EnablePartitionEof = config.EnablePartitionEof,
                FetchErrorBackoffMs = config.FetchErrorBackoffMs,
                FetchMaxBytes = config.FetchMaxBytes,
                FetchMinBytes = config.FetchMinBytes,
                FetchWaitMaxMs = config.FetchWaitMaxMs,
                GroupProtocolType = config.GroupProtocolType,
                HeartbeatIntervalMs = config.HeartbeatIntervalMs,
                MaxPartitionFetchBytes = config.MaxPartitionFetchBytes,
                MaxPollIntervalMs = config.MaxPollIntervalMs,
                PartitionAssignmentStrategy = config.PartitionAssignmentStrategy == null ? null : (PartitionAssignmentStrategy?)config.PartitionAssignmentStrategy.Value,
                QueuedMaxMessagesKbytes = config.QueuedMaxMessagesKbytes,
                QueuedMinMessages = config.QueuedMinMessages,
                SessionTimeoutMs = config.SessionTimeoutMs,
                LogConnectionClose = config.LogConnectionClose,
                InternalTerminationSignal = config.InternalTerminationSignal,
                ApiVersionRequest = config.ApiVersionRequest,
                ApiVersionRequestTimeoutMs = config.ApiVersionRequestTimeoutMs,

                SslCipherSuites = config.SslCipherSuites,
                SslCurvesList = config.SslCurvesList,
                SslSigalgsList = config.SslSigalgsList,
                SslKeyLocation = config.SslKeyLocation,
                SslKeyPassword = config.SslKeyPassword,
                SslCertificateLocation = config.SslCertificateLocation,
                SslCrlLocation = config.SslCrlLocation,
                SslKeystoreLocation = config.SslKeystoreLocation,
                SslKeystorePassword = config.SslKeystorePassword,
                SaslKerberosServiceName = config.SaslKerberosServiceName,
                SaslKerberosPrincipal = config.SaslKerberosPrincipal,
                SaslKerberosKinitCmd = config.SaslKerberosKinitCmd,
                SaslKerberosKeytab = config.SaslKerberosKeytab,
                SaslKerberosMinTimeBeforeRelogin = config.SaslKerberosMinTimeBeforeRelogin,
                LogThreadName = config.LogThreadName,
                LogQueue = config.LogQueue,
                StatisticsIntervalMs = config.StatisticsIntervalMs,
                ReconnectBackoffMaxMs = config.ReconnectBackoffMaxMs,
                Acks = config.Acks == null ? null : (Acks?)config.Acks.Value,
                ClientId = config.ClientId,
                MessageMaxBytes = config.MessageMaxBytes,
                MessageCopyMaxBytes = config.MessageCopyMaxBytes,
                ReceiveMessageMaxBytes = config.ReceiveMessageMaxBytes,
                MaxInFlight = config.MaxInFlight,
                TopicMetadataRefreshFastIntervalMs = config.TopicMetadataRefreshFastIntervalMs,
                MetadataMaxAgeMs = config.MetadataMaxAgeMs,
                TopicMetadataRefreshIntervalMs = config.TopicMetadataRefreshIntervalMs,
                TopicBlacklist = config.TopicBlacklist,
                SocketTimeoutMs = config.SocketTimeoutMs,
                SocketSendBufferBytes = config.SocketSendBufferBytes,
                SocketReceiveBufferBytes = config.SocketReceiveBufferBytes,
                SocketKeepaliveEnable = config.SocketKeepaliveEnable,
                SocketNagleDisable = config.SocketNagleDisable,
                SocketMaxFails = config.SocketMaxFails,
                BrokerAddressTtl = config.BrokerAddressTtl,
                BrokerAddressFamily = config.BrokerAddressFamily == null ? null : (BrokerAddressFamily?)config.BrokerAddressFamily.Value,
                ReconnectBackoffMs = config.ReconnectBackoffMs,
                TopicMetadataRefreshSparse = config.TopicMetadataRefreshSparse,
                PluginLibraryPaths = config.PluginLibraryPaths
            };
        }

        /// <summary>
        /// A profile with no SchemaRegistry section gives settings without a URL.
        /// </summary>
        public static SchemaRegistryConfig GetSchemaRegistryConfig(this KafkaClusterConfiguration kConfig)
        {
            // Each SchemaRegistry read uses ?., so a missing section gives null for the URL, the
            // credentials source and the user info rather than an exception. The credentials
            // source becomes null when either the section or the value is missing.
            var schemaRegistryConfig = new SchemaRegistryConfig
            {
                Url = kConfig.SchemaRegistry?.SchemaRegistryUrl,
                BasicAuthCredentialsSource = kConfig.SchemaRegistry?.SchemaRegistryBasicAuthCredentialsSource == null ? null : (AuthCredentialsSource?)kConfig.SchemaRegistry.SchemaRegistryBasicAuthCredentialsSource,
                BasicAuthUserInfo = kConfig.SchemaRegistry?.SchemaRegistryBasicAuthUserInfo
            };
            // The timeout and the schema cache size are assigned only when the profile has them,
            // so a missing value leaves these properties untouched.
            if (kConfig.SchemaRegistry?.SchemaRegistryRequestTimeoutMs != null) schemaRegistryConfig.RequestTimeoutMs = kConfig.SchemaRegistry.SchemaRegistryRequestTimeoutMs;
            if (kConfig.SchemaRegistry?.SchemaRegistryMaxCachedSchemas != null) schemaRegistryConfig.MaxCachedSchemas = kConfig.SchemaRegistry.SchemaRegistryMaxCachedSchemas;

            return schemaRegistryConfig;
        }

        /// <summary>
        /// Converts library metadata into the application's model. Brokers keep the order the
        /// library gave, while topics and their partitions are sorted.
        /// </summary>
        public static ClusterMetadata ToClusterMetadata(this Metadata metadata)
        {
            // A null broker or topic list in the source gives a null list here, not an empty one.
            return new ClusterMetadata
            {
                Brokers = ToClusterBrokerMetadata(metadata.Brokers),
                Topics = ToClusterTopicMetadata(metadata.Topics)
            };
        }
        /// <summary>
        /// Sorts topics by name with the default string comparer before converting them, so the
        /// output order does not depend on the order the brokers reported.
        /// </summary>
        private static List<ClusterTopicMetadata> ToClusterTopicMetadata(List<TopicMetadata> topics)
        {
            if (topics == null) return null;

            // Each topic's partitions go through ToClusterPartitionMetadata, so they are sorted by
            // id as well.
            return topics.OrderBy(t=>t.Topic).Select(t => new ClusterTopicMetadata
            {
                Topic = t.Topic,
                Partitions = ToClusterPartitionMetadata(t.Partitions)
            }).ToList();
        }

        /// <summary>
        /// Sorts partitions by id, so ids 2, 0, 1 come out as 0, 1, 2. This is an extension method
        /// and can also be called outside the topic conversion.
        /// </summary>
        public static List<ClusterPartitionMetadata> ToClusterPartitionMetadata(this List<PartitionMetadata> partitions)
        {
            if (partitions == null) return null;

            // ToArray copies the replica and in-sync replica ids into new arrays, so the result
            // does not share arrays with the library's metadata. A null id list stays null.
            return partitions.OrderBy(p=>p.PartitionId).Select(p => new ClusterPartitionMetadata
            {
                InSyncReplicas = p.InSyncReplicas?.ToArray(),
                Leader = p.Leader,
                PartitionId = p.PartitionId,
                Replicas = p.Replicas?.ToArray()
            }).ToList();
        }

        /// <summary>
        /// Copies id, host and port for each broker, keeping the input order and not sorting.
        /// </summary>
        private static List<ClusterBrokerMetadata> ToClusterBrokerMetadata(List<BrokerMetadata> brokers)
        {
            if (brokers == null) return null;

            return brokers.Select(b => new ClusterBrokerMetadata
            {
                BrokerId = b.BrokerId,
                Host = b.Host,
                Port = b.Port
            }).ToList();
        }

        /// <summary>
        /// Builds producer settings and returns them as a sequence of key/value pairs, since
        /// ProducerConfig can be enumerated that way. Only the bootstrap servers, version fallback,
        /// SASL and security settings, the CA location and the message size limit are copied from
        /// the profile; the other profile settings are not passed to the producer.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ToProducerConfiguration(this KafkaClusterConfiguration config, CompressionType producerCompressionType, int? producerCompressionLevel)
        {
            // The SASL username follows the same rule as in the admin and consumer builders: it is
            // null when no mechanism is set or when the mechanism is GSSAPI.
            var producerConfig = new ProducerConfig() {
                BootstrapServers = config.BootstrapServers,
                BrokerVersionFallback = config.BrokerVersionFallback,
                ApiVersionFallbackMs = config.ApiVersionFallbackMs,
                SaslMechanism = config.SaslMechanism == null ? null : (SaslMechanism?)config.SaslMechanism.Value,
                SecurityProtocol = config.SecurityProtocol == null ? null : (SecurityProtocol?)config.SecurityProtocol.Value,
                SslCaLocation = config.SslCaLocation,
                SaslUsername = config.SaslMechanism != null && config.SaslMechanism != KafkaMagic.Core.Types.Config.SaslMechanism.Gssapi ? config.SaslUsername : null,
                SaslPassword = config.SaslPassword,
                MessageMaxBytes = config.MessageMaxBytes
            };

            // Runs after the other settings are set and can throw ApplicationException for an
            // unknown codec or an out-of-range level, in which case no settings are returned.
            producerConfig.SetProducerCompression(producerCompressionType, producerCompressionLevel);

            return producerConfig;
        }

        /// <summary>
        /// Produces the same settings as GetSchemaRegistryConfig, including the same guarded read
        /// of SchemaRegistry.
        /// </summary>
        public static SchemaRegistryConfig ToSchemaRegistryConfig(this KafkaClusterConfiguration config)
        {
            // Reads the same three SchemaRegistry values with the same null guards as
            // GetSchemaRegistryConfig, so a profile without the section gives settings with a null
            // URL.
            var schemaRegistryConfig = new SchemaRegistryConfig
            {
                Url = config.SchemaRegistry?.SchemaRegistryUrl,
                BasicAuthCredentialsSource = config.SchemaRegistry?.SchemaRegistryBasicAuthCredentialsSource == null ? null : (AuthCredentialsSource?)config.SchemaRegistry.SchemaRegistryBasicAuthCredentialsSource,
                BasicAuthUserInfo = config.SchemaRegistry?.SchemaRegistryBasicAuthUserInfo
            };
            // The cache size and the timeout are set in the reverse order from
            // GetSchemaRegistryConfig; they are separate properties, so the result is the same.
            if (config.SchemaRegistry?.SchemaRegistryMaxCachedSchemas != null) schemaRegistryConfig.MaxCachedSchemas = config.SchemaRegistry.SchemaRegistryMaxCachedSchemas;
            if (config.SchemaRegistry?.SchemaRegistryRequestTimeoutMs != null) schemaRegistryConfig.RequestTimeoutMs = config.SchemaRegistry.SchemaRegistryRequestTimeoutMs;

            return schemaRegistryConfig;
        }

        /// <summary>
        /// Copies application headers into a new library header collection. A null input gives an
        /// empty collection rather than null.
        /// </summary>
        public static Headers ConvertToKafkaHeaders(this IEnumerable<MessageHeader> messageHeaders)
        {
            var headers = new Headers();
            if (messageHeaders != null)
            {
                foreach (var messageHeader in messageHeaders)
                {
                    // Headers are added one by one in the order they are listed, so a key that
                    // appears twice is added twice and is not merged.
                    headers.Add(messageHeader.Key, messageHeader.Value);
                }
            }
            return headers;
        }

        /// <summary>
        /// Maps the application's compression choice to the Confluent codec and checks the level
        /// against that codec's range. Any value outside the five named cases, such as a number
        /// cast to the enum, throws ApplicationException.
        /// </summary>
        public static void SetProducerCompression(this ProducerConfig prConfig, CompressionType producerCompressionType, int? producerCompressionLevel)
        {
            switch(producerCompressionType)
            {
                // None sets no level, so any level the caller passes is ignored and not checked.
                case CompressionType.None:
                    prConfig.CompressionType = Confluent.Kafka.CompressionType.None;
                    break;
                case CompressionType.Gzip:
                    prConfig.CompressionType = Confluent.Kafka.CompressionType.Gzip;
                    // Gzip accepts levels 0 to 9, or -1.
                    SetProducerCompressionLevel(prConfig, producerCompressionLevel, 0, 9);
                    break;
                case CompressionType.Snappy:
                    prConfig.CompressionType = Confluent.Kafka.CompressionType.Snappy;
                    // Snappy's range is 0 to 0, so only 0 or -1 passes; a level of 1 throws.
                    SetProducerCompressionLevel(prConfig, producerCompressionLevel, 0, 0);
                    break;
                case CompressionType.Lz4:
                    prConfig.CompressionType = Confluent.Kafka.CompressionType.Lz4;
                    // LZ4 accepts levels 0 to 12, or -1.
                    SetProducerCompressionLevel(prConfig, producerCompressionLevel, 0, 12);
                    break;
                case CompressionType.Zstd:
                    prConfig.CompressionType = Confluent.Kafka.CompressionType.Zstd;
                    // Zstd accepts levels 0 to 20, or -1.
                    SetProducerCompressionLevel(prConfig, producerCompressionLevel, 0, 20);
                    break;
                // The message lists the five valid codec names so the caller can see which values
                // are accepted.
                default:
                    throw new ApplicationException($"Invalid compression type '{producerCompressionType}'. Valid options are: 'None','Gzip','Snappy','Lz4','Zstd'");
            }
        }

        /// <summary>
        /// Checks a level against an inclusive range from min to max, and treats both null and -1
        /// as passing without any range check.
        /// </summary>
        private static void SetProducerCompressionLevel(ProducerConfig prConfig, int? producerCompressionLevel, int min, int max)
        {
            // -1 passes for every codec, even Snappy, whose only other allowed level is 0.
            if(producerCompressionLevel == null || producerCompressionLevel == -1)
            {
                prConfig.CompressionLevel = -1;
            }
            else
            {
                // Both ends of the range are allowed. With LZ4 (0 to 12), a level of 12 passes,
                // while 13 throws "Invalid compression level '13'. Valid values are -1, 0-12".
                if(producerCompressionLevel < min || producerCompressionLevel > max)
                {
                    throw new ApplicationException($"Invalid compression level '{producerCompressionLevel}'. Valid values are -1, {min}-{max}");
                }
            }
            // Runs on every path that did not throw and stores the caller's value as given, so
            // Gzip with level 7 ends as 7; this replaces what the earlier branch set.
            prConfig.CompressionLevel = producerCompressionLevel;
        }

    }
}
