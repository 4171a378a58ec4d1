namespace KafkaMagic.Core.Types.Config;

/// <summary>
/// The offset reset policy for the consumer when no committed offset
/// was found (or when the committed offset was invalid). Defaults to Latest.
/// </summary>
public enum AutoOffsetReset
{
    Latest,
    Earliest,
    /// <summary>
    /// Error fails the consumer instead of choosing a start offset.
    /// </summary>
    Error
}
