/*
 * Holds one partition's optional lower and upper offset bounds.
 */
namespace KafkaMagic.Core.Types.Automation
{
    public class PartitionOffsetBounds
    {
        public int PartitionId { get; set; }
        public long? MinOffset { get; set; }
        public long? MaxOffset { get; set; }
    }
}
