/*
 * Carries one message to publish as JSON text for value, headers and key, plus an optional
 * partition.
 */
namespace KafkaMagic.Core.Types.Automation
{
    public class PublishingMessageContext
    {
        public string? MessageJson { get; set; }
        public string? HeadersJson { get; set; }
        public string? KeyJson { get; set; }
        public int? Partition { get; set; }
    }
}
