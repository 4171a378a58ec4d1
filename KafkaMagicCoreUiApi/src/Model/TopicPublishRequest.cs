using KafkaMagic.Core.Types.Query;
#nullable enable

namespace KafkaMagic.Core.UiApi.Model
{
    /// <summary>
    /// request to publish data
    /// </summary>
    public class TopicPublishRequest
    {
        /// <summary>
        /// if true the publish operation will only be validate and not executed
        /// </summary>
        public bool ValidateOnly { get; set; }

        /// <summary>
        /// UTF8 string of the data to publish
        /// </summary>
        public string? Data { get; set; }

        /// <summary>
        /// cluster key from config
        /// </summary>
        public string ClusterId { get; set; }

        /// <summary>
        /// target topic to publish to
        /// </summary>
        public string Topic { get; set; }

        /// <summary>
        /// optional target partition
        /// </summary>
        public int? PartitionId { get; set; }

        /// <summary>
        /// if set publish message with schema
        /// </summary>
        public string? UseSchema { get; set; }

        /// <summary>
        /// schema subject
        /// </summary>
        public string? SchemaSubject { get; set; }

        /// <summary>
        /// schema id
        /// </summary>
        public int? SchemaId { get; set; }

        /// <summary>
        /// enum value matching SubjectNameStrategy: TopicName (0), TopicRecord (1), Record (2)
        /// </summary>
        public int SubjectNameStrategy { get; set; }

        /// <summary>
        /// alows for the data line to contain a json array of messages to be published in one batch
        /// </summary>
        public bool MultiMessage { get; set; }

        /// <summary>
        /// if true the message is structured with Key, Payload and Headers, else it is treated as Payload only
        /// </summary>
        public bool UseContext { get; set; }

        #region Producer configurations
        /// <summary>
        /// compression settings for producer
        /// </summary>
        public CompressionType ProducerCompressionType { get; set; }
        /// <summary>
        /// compression level if selected
        /// </summary>
        public int? ProducerCompressionLevel { get; set; }

        #endregion Producer configurations
    }
}
