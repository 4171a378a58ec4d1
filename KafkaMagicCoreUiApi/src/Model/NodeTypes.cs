/*
 * Constant names for six kinds of tree node, running from a list of clusters down to a single
 * partition; as consts, their values are compiled into the code that uses them.
 */
namespace KafkaMagic.Core.UiApi.Model
{
    public class NodeTypes
    {
        public const string ClustersList = "ClustersList";
        public const string Cluster = "Cluster";
        public const string TopicsList = "TopicsList";
        public const string Topic = "Topic";
        public const string PartitionsList = "PartitionsList";
        public const string Partition = "Partition";
    }
}
