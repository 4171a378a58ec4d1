/*
 * Schema registry connection settings, nested under KafkaClusterConfiguration.SchemaRegistry.
 */
namespace KafkaMagic.Core.Types.Config;

public class KafkaClusterSchemaRegistryConfiguration
{
    /// <summary>
    /// null! only silences the nullable warning; the value is still null until assigned.
    /// </summary>
    public string SchemaRegistryUrl { get; set; } = null!;
    
    /// <summary>
    /// user:pass
    /// </summary>
    public string? SchemaRegistryBasicAuthUserInfo { get; set; }
    
    public AuthCredentialsSource? SchemaRegistryBasicAuthCredentialsSource { get; set; }
    
    public bool? EnableSslCertificateVerification { get; set; }
    
    /// <summary>
    /// The timeout starts at 30,000 and the cache size at 1,000, even though both are nullable.
    /// </summary>
    public int? SchemaRegistryRequestTimeoutMs { get; set; } = 30_000;
    
    public int? SchemaRegistryMaxCachedSchemas { get; set; } = 1_000;
    
    /// <summary>
    /// The three SSL strings start empty rather than null.
    /// </summary>
    public string SslCaLocation { get; set; } = "";
    
    public string SslKeystoreLocation { get; set; } = "";
    
    public string SslKeystorePassword { get; set; } = "";
    
    public bool AutoRegisterSchemas { get; set; }
}
