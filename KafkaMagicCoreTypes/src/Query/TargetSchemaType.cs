/*
 * Ways to pick a target schema; LatestSubject is an alias of Subject.
 */
namespace KafkaMagic.Core.Types.Query;

public enum TargetSchemaType
{
    None,
    Context,
    Subject,
    Id,
    LatestSubject = Subject
}
