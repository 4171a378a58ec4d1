namespace KafkaMagic.Core.Types.Config;

public enum PartitionAssignmentStrategy
{
    /// <summary>
    /// Strategy the consumer group uses to spread partitions.
    /// </summary>
    Range,
    RoundRobin
}
