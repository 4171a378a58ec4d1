namespace KafkaMagic.Core.Types.Config;

/// <summary>
/// Specifies the mechanism used for the schema registry to determine
/// authentication credentials. Defaults to UserInfo.
/// </summary>
public enum AuthCredentialsSource
{
    UserInfo,
    /// <summary>
    /// SaslInherit reuses the broker SASL credentials for the schema registry.
    /// </summary>
    SaslInherit
}
