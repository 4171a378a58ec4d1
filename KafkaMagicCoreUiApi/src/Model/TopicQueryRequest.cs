#nullable enable
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace KafkaMagic.Core.UiApi.Model
{
    /// <summary>
    /// request object for sending messages(messages to kafka), moving messages(kafka to kafka)  and creating queries(kafka to UI)
    /// </summary>
    public class TopicQueryRequest
    {
        /// <summary>
        /// key into the configuration for the cluster
        /// </summary>
        public string ClusterId { get; set; }
        
        /// <summary>
        /// topic to work
        /// </summary>
        public string Topic { get; set; }

        /// <summary>
        /// optional list of partitions, support only one partition in the actual query, this is here for future support when we have actual
        /// multiple partition reads
        /// </summary>
        public List<PartitionOffsetsRequest>? Partitions { get; set; }
        /// <summary>
        /// optional timestamp filter, start scanning at this timestamp, null means start from beginning
        /// </summary>
        public DateTimeOffset? StartTimestamp { get; set; }
        /// <summary>
        /// optional timestamp filter, stop scanning when this timestamp is reached, null means full scan
        /// </summary>
        public DateTimeOffset? StopTimestamp { get; set; }
        /// <summary>
        /// the automation function should be a publish function of form function(Message) which modifies the Message object Key, Payload or Headers
        /// </summary>
        public string? FilterScript { get; set; }
        /// <summary>
        /// max number of messages to extract
        /// </summary>
        public int MaxResults { get; set; }
        /// <summary>
        /// Query only, is false by default, true for descending
        /// </summary>
        public bool Descending { get; set; }
        /// <summary>
        /// Query only,  if true extract key and data using the schema 
        /// </summary>
        public bool UseSchema { get; set; }
    }

    /// <summary>
    /// request object for moving messages(kafka to kafka)  and creating queries(kafka to UI)
    /// </summary>
    public class MovingRequest : TopicQueryRequest
    {
        /// <summary>
        /// just find boundaries, do not retrieve the messages
        /// </summary>
        public bool TestOnly { get; set; }

        /// <summary>
        /// target cluster key from configurations
        /// </summary>
        public string? TargetClusterId { get; set; }

        /// <summary>
        /// target topic to publish to
        /// </summary>
        public string? TargetTopic { get; set; }

        /// <summary>
        /// enum valid values: 
        /// - None(0) : no schema in target, 
        /// - CopyRaw(1) : only valid when reading from schema and writing to a schema, message bytes are unchanged
        /// - Json(2),
        /// - Proto(3),
        /// - Avro(4),...
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public TargetSchemaType UseTargetSchema { get; set; }
        /// <summary>
        /// target subject if using schema
        /// </summary>
        public string? TargetSubject { get; set; }
        /// <summary>
        /// target schema id
        /// </summary>
        public int? TargetId { get; set; }
        /// <summary>
        /// enum value matching SubjectNameStrategy: TopicName (0), TopicRecord (1), Record (2), used for producing messages
        /// </summary>
        public int SubjectNameStrategy { get; set; }
        /// <summary>
        /// result only valid when target schema type is the same as read schema string. Results in a byte copy instead of re serializing from an object model
        /// </summary>
        public bool CopyExactBytes { get; set; }
        /// <summary>
        /// producer compression type
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public CompressionType CompressionType { get; set; }
        /// <summary>
        /// Producer compression level
        /// </summary>
        public int? CompressionLevel { get; set; }

    }

    /// <summary>
    /// Response returned when a query or move request is started. WorkId is the handle for fetching
    /// its results later.
    /// </summary>
    public class TopicQueryResponse
    {
        /// <summary>
        /// work identifier used access query results
        /// </summary>
        public string WorkId { get; set; }

        /// <summary>
        /// list of boundaries found on the topic
        /// </summary>
        public List<SearchBoundaries> Boundaries { get; set; }

        /// <summary>
        /// Parameterless constructor so serializers can create the object. Both properties stay
        /// null until they are assigned.
        /// </summary>
        public TopicQueryResponse()
        {
        }
    }
}
