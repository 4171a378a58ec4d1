namespace KafkaMagic.Core.Types.Automation
{
    public class PartitionOffsetBounds
    {
        /// <summary>
        /// Null offset bounds mean that side of the partition range is left open.
        /// </summary>
        public int PartitionId { get; set; }
        public long? MinOffset { get; set; }
        public long? MaxOffset { get; set; }
    }
}
