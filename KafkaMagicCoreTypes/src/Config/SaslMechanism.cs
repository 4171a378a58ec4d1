namespace KafkaMagic.Core.Types.Config;

/// <summary>
/// SASL mechanism to use for authentication.
/// </summary>
public enum SaslMechanism
{
    /// <summary>
    /// Only meaningful with the SASL security protocols.
    /// </summary>
    Gssapi,
    Plain,
    ScramSha256,
    ScramSha512
}
