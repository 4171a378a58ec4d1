namespace KafkaMagic.Core.Types.Query;

/// <summary>
/// Used by producers to compress messages.
/// Defaults to None.
/// </summary>
public enum CompressionType
{
    /// <summary>
    /// None sends messages uncompressed.
    /// </summary>
    None,
    Gzip,
    Snappy,
    Lz4,
    Zstd
}
