namespace KafkaMagic.Core.Types.Automation
{
    public class PublishingMessageContext
    {
        /// <summary>
        /// Message, headers and key travel as JSON strings; a null partition leaves placement to
        /// the producer.
        /// </summary>
        public string? MessageJson { get; set; }
        public string? HeadersJson { get; set; }
        public string? KeyJson { get; set; }
        public int? Partition { get; set; }
    }
}
