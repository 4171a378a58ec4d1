namespace KafkaMagic.Core.Types.Config;

/// <summary>
/// Specifies the address family to use when communicating with brokers.
/// Defaults to Any.
/// </summary>
public enum BrokerAddressFamily
{
    /// <summary>
    /// Any lets the resolver pick IPv4 or IPv6.
    /// </summary>
    Any,
    V4,
    V6
}
