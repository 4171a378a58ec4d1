/*
 * Acknowledgement levels, with All at -1, None at 0 and Leader at 1.
 */
namespace KafkaMagic.Core.Types.Config;

public enum Acks
{
    All = -1,
    None = 0,
    Leader = 1
}
