/*
 * Lists the two partition assignment strategies, Range and RoundRobin.
 */
namespace KafkaMagic.Core.Types.Config;

public enum PartitionAssignmentStrategy
{
    Range,
    RoundRobin
}
