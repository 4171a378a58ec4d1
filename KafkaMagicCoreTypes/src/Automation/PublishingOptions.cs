/*
 * Groups optional publish settings: schema by id, subject or naming strategy, target partition,
 * and compression type and level, each nullable.
 */
namespace KafkaMagic.Core.Types.Automation
{
    public class PublishingOptions
    {
        public int? SchemaId { get; set; }
        public string? SchemaSubject { get; set; }
        public string? SubjectNameStrategy { get; set; }
        public int? PartitionId { get; set; }
        public string? CompressionType { get; set; }
        public int? CompressionLevel { get; set; }
    }
}
