namespace KafkaMagic.Core.Types.Query;

/// <summary>
/// One consumed message as seen by filter scripts; it also carries what the copy job needs to
/// reproduce the original bytes.
/// </summary>
public class MessageContext
{
    public DateTimeOffset Timestamp { get; set; }
    public string Topic { get; set; } = null!;
    public int Partition { get; set; }
    public long Offset { get; set; }
    public int? OriginalSchemaId { get; set; }
    public int? SchemaId { get; set; }
    public string SchemaType { get; set; }
    public byte[]? Key { get; set; }
    public IDictionary<string, string> Headers { get; set; }
    public string? Message { get; set; }
    public byte[]? OriginalMessageBytes { get; set; }
    /// <summary>
    /// Header values as read, by key, so an exact copy can send the bytes that Headers shows as text.
    /// </summary>
    public IDictionary<string, byte[]?>? OriginalHeaders { get; set; }
    /// <summary>
    /// Set when the script asks for the original bytes; the filter wrapper then nulls Message.
    /// </summary>
    public bool CopyOriginalMessageBytes { get; set; }
    public string? Error { get; set; }
}
