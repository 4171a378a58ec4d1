/*
 * Declares reading, publishing and moving of topic messages for callers. GetTopicBoundariesAsync
 * returns SearchBoundaries, the same type that ReadFilteredMessagesFromTopicAsync takes as its
 * topic bounds. Each message the read finds is handed to the caller's Action<MessageContext>, and
 * MessageContext is also what PublishMoverItem takes.
 */
using KafkaMagic.Core.Types.Automation;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types.Query;

namespace KafkaMagic.Core.Connector.Interfaces
{
    /// <summary>
    /// Topic reading, publishing and moving, as its callers use it.
    /// </summary>
    public interface ITopicManagementClient
    {
        Task<ClusterMetadata> GetClusterMetadataAsync(KafkaClusterConfiguration config);
        Task PublishMessagesAsync(KafkaClusterConfiguration config, PublishRequest request, IEnumerable<PublishMessage> messages);
        Task<List<SearchBoundaries>> GetTopicBoundariesAsync(KafkaClusterConfiguration config, string topic, IEnumerable<PartitionOffsetsRequest> partitionsRequest, DateTimeOffset? lowTimestamp, DateTimeOffset? highTimestamp, bool getOffsetBoundaries, CancellationToken cancellationToken);
        /// <summary>
        /// The overload below takes a FilterFunctionCallback delegate instead of a script string;
        /// all its other parameters match this one.
        /// </summary>
        Task ReadFilteredMessagesFromTopicAsync(KafkaClusterConfiguration config, string topic, IEnumerable<SearchBoundaries> topicBounds, bool ascending,
            string filterScript, int maxResults, bool useSchema, Action<MessageContext> processFoundMessage, CancellationToken cancellationToken);
        Task ReadFilteredMessagesFromTopicAsync(KafkaClusterConfiguration config, string topic, IEnumerable<SearchBoundaries> topicBounds, bool ascending,
            FilterFunctionCallback filter, int maxResults, bool useSchema, Action<MessageContext> processFoundMessage, CancellationToken cancellationToken);
        /// <summary>
        /// Synchronous, unlike the other members, and takes both a source and a target cluster
        /// configuration.
        /// </summary>
        void PublishMoverItem(MessageContext context, MoverWorkDescriptor work, KafkaClusterConfiguration sourceConfig, KafkaClusterConfiguration targetConfig, bool publish, List<string> targetTopics);
    }
}
