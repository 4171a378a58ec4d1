namespace KafkaMagic.Core.UiApi.Model
{
    /// <summary>
    /// request object for Create or Delete a topic
    /// </summary>
    public class TopicManageRequest
    {
        /// <summary>
        /// key into the configuration for the cluster
        /// </summary>
        public string ClusterId { get; set; }

        /// <summary>
        /// topic to work
        /// </summary>
        public string Topic { get; set; }

        #region Produce

        /// <summary>
        /// for create operations, how many partitions
        /// </summary>
        public int NumPartitions { get; set; }
        /// <summary>
        /// replication factor
        /// </summary>
        public short ReplicationFactor { get; set; }
        /// <summary>
        /// if true the topic operation will only be validate and not executed
        /// </summary>
        public bool ValidateOnly { get; set; }
        /// <summary>
        /// when creating the topic, also create schema in Schema Registry
        /// </summary>
        public bool RegisterNewSchema { get; set; }
        /// <summary>
        /// schema string in JSON format
        /// </summary>
        public string Schema { get; set; }
        /// <summary>
        /// schema subject
        /// </summary>
        public string Subject { get; set; }
        /// <summary>
        /// type of schema to regiter, Avro, JSON, Proto, etc.
        /// </summary>
        public string SchemaType { get; set; }
        /// <summary>
        /// compatibility of the schema
        /// </summary>
        public string Compatibility { get; set; }

        #endregion Produce
    }
}
