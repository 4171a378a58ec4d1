namespace KafkaMagic.Core.Types.Config;

/// <summary>
/// Protocol used to communicate with brokers.
/// Defaults to Plaintext.
/// </summary>
public enum SecurityProtocol
{
    Plaintext,
    Ssl,
    /// <summary>
    /// The Sasl values combine SASL authentication with plain or TLS transport.
    /// </summary>
    SaslPlaintext,
    SaslSsl
}
