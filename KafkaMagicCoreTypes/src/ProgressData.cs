/*
 * Holds one integer progress value.
 */
namespace KafkaMagic.Core.Types;

public class ProgressData
{
    public int Progress { get; set; }
}
