/*
 * Pairs an optional message with an operation status result.
 */
namespace KafkaMagic.Core.Types;

public class VerificationResult
{
    public string? Message { get; set; }
    public OperationStatus Result { get; set; }
}
