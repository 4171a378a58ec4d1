/*
 * Three outcomes, Success, Warning and Failed, each with alias names sharing its value.
 */
namespace KafkaMagic.Core.Types;

public  enum OperationStatus
{
    Success,
    Warning,
    Failed,
    OK = Success,
    Succeeded = Success,
    Error = Failed,
    Failure = Failed,
    FAILED = Failed,
    IncorrectInput = Warning
}
