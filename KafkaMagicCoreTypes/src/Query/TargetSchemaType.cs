namespace KafkaMagic.Core.Types.Query;

public enum TargetSchemaType
{
    /// <summary>
    /// Source of the schema for serialization: none, the message context, a subject or an id.
    /// </summary>
    None,
    Context,
    Subject,
    Id,
    LatestSubject = Subject
}
