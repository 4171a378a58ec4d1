/*
 * Stored connection settings for one Kafka cluster, read and written with Newtonsoft. Nearly every
 * client setting is nullable, so an unset value stays null and is distinct from false or zero.
 * Only the last three settings have initial values. Enum settings use StringEnumConverter, so they
 * travel as member names. Schema registry settings sit in a nested object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace KafkaMagic.Core.Types.Config;

public class KafkaClusterConfiguration
{
    /// <summary>
    /// The id is optional. ClusterName is the only non-nullable string here and has no initializer,
    /// so it is null until set.
    /// </summary>
    public string? ClusterId { get; set; }
    
    public string ClusterName { get; set; }

    /// <summary>
    /// Null when the cluster has no registry settings; that type's own defaults apply only once an
    /// instance is created.
    /// </summary>
    public KafkaClusterSchemaRegistryConfiguration? SchemaRegistry { get; set; }
    
    public bool? LogConnectionClose { get; set; }
    
    public int? InternalTerminationSignal { get; set; }
    
    public bool? ApiVersionRequest { get; set; }
    
    public int? ApiVersionRequestTimeoutMs { get; set; }
    
    public int? ApiVersionFallbackMs { get; set; }
    
    public string? BrokerVersionFallback { get; set; }
    
    /// <summary>
    /// Written as the enum member name; a null value stays null in JSON.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))] 
    public SecurityProtocol? SecurityProtocol { get; set; }
    
    public string? SslCipherSuites { get; set; }
    
    public string? SslCurvesList { get; set; }
    
    public string? SslSigalgsList { get; set; }
    
    public string? SslKeyLocation { get; set; }
    
    public string? SslKeyPassword { get; set; }
    
    public string? SslCertificateLocation { get; set; }
    
    public string? SslCaLocation { get; set; }
    
    public string? SslCrlLocation { get; set; }
    
    public string? SslKeystoreLocation { get; set; }
    
    public string? SslKeystorePassword { get; set; }
    
    public string? SaslKerberosServiceName { get; set; }
    
    public string? SaslKerberosPrincipal { get; set; }
    
    public string? SaslKerberosKinitCmd { get; set; }
    
    public string? SaslKerberosKeytab { get; set; }
    
    public int? SaslKerberosMinTimeBeforeRelogin { get; set; }
    
    public string? SaslUsername { get; set; }
    
    public bool? LogThreadName { get; set; }
    
    public bool? LogQueue { get; set; }
    
    public int? StatisticsIntervalMs { get; set; }
    
    public int? ReconnectBackoffMaxMs { get; set; }
    
    /// <summary>
    /// Uses the same name-based enum handling as SecurityProtocol; null means unset.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))] 
    public SaslMechanism?  SaslMechanism { get; set; }
    
    /// <summary>
    /// Written as a member name, like the other enum settings.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))] 
    public Acks? Acks { get; set; }
    
    public string? ClientId { get; set; }
    
    public string? BootstrapServers { get; set; }
    
    public int? MessageMaxBytes { get; set; }
    
    public int? MessageCopyMaxBytes { get; set; }
    
    public int? ReceiveMessageMaxBytes { get; set; }
    
    public int? MaxInFlight { get; set; }
    
    public int? TopicMetadataRefreshIntervalMs { get; set; }
    
    public int? MetadataMaxAgeMs { get; set; }
    
    public string? SaslPassword { get; set; }
    
    public int? TopicMetadataRefreshFastIntervalMs { get; set; }
    
    public string? TopicBlacklist { get; set; }
    
    public string? Debug { get; set; }
    
    public int? SocketTimeoutMs { get; set; }
    
    public int? SocketSendBufferBytes { get; set; }
    
    public int? SocketReceiveBufferBytes { get; set; }
    
    public bool? SocketKeepaliveEnable { get; set; }
    
    public bool? SocketNagleDisable { get; set; }
    
    public int? SocketMaxFails { get; set; }
    
    public int? BrokerAddressTtl { get; set; }
    
    /// <summary>
    /// Written as a member name; null leaves the setting unset.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))] 
    public BrokerAddressFamily? BrokerAddressFamily { get; set; }
    
    public int? ReconnectBackoffMs { get; set; }
    
    public bool? TopicMetadataRefreshSparse { get; set; }
    
    public string? PluginLibraryPaths { get; set; }
    
    public int? FetchErrorBackoffMs { get; set; }
    
    public int? FetchMinBytes { get; set; }
    
    public int? FetchMaxBytes { get; set; }
    
    public int? MaxPartitionFetchBytes { get; set; }
    
    public int? FetchWaitMaxMs { get; set; }
    
    public int? QueuedMaxMessagesKbytes { get; set; }
    
    public int? QueuedMinMessages { get; set; }
    
    public bool? EnableAutoOffsetStore { get; set; }
    
    public int? AutoCommitIntervalMs { get; set; }
    
    public int? MaxPollIntervalMs { get; set; }
    
    public bool? EnablePartitionEof { get; set; }
    
    public int? CoordinatorQueryIntervalMs { get; set; }
    
    public string? GroupProtocolType { get; set; }
    
    public int? HeartbeatIntervalMs { get; set; }
    
    public int? SessionTimeoutMs { get; set; }
    
    /// <summary>
    /// Written as a member name; null leaves the setting unset.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))] 
    public PartitionAssignmentStrategy? PartitionAssignmentStrategy { get; set; }
    
    public string? GroupId { get; set; }
    
    /// <summary>
    /// Written as a member name; null leaves the setting unset.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))] 
    public AutoOffsetReset? AutoOffsetReset { get; set; }
    
    public string? ConsumeResultFields { get; set; }
    
    public bool? EnableAutoCommit { get; set; }
    
    public bool? CheckCrcs { get; set; }

    /// <summary>
    /// Defaults to 3 when the stored settings omit it, because Newtonsoft keeps the initializer
    /// value for absent properties.
    /// </summary>
    public int PrefillBufferLength { get; set; } = 3;
    
    /// <summary>
    /// Defaults to 100 by the same rule; as a plain int it can never be null.
    /// </summary>
    public int DescendingBufferLength { get; set; } = 100;
    
    /// <summary>
    /// Defaults to KMagic- when the property is absent, but an explicit JSON null replaces it with
    /// null.
    /// </summary>
    public string? ConsumerGroupPrefix { get; set; } = "KMagic-";
}
