namespace KafkaMagic.Core.Types.Config;

/// <summary>
/// Subject name strategy.
/// Specifies a schema lookup strategy for the serializer.
/// Defaults to Topic.
/// </summary>
public enum SubjectNameStrategyEx
{
    Topic,
    Record,
    TopicRecord,
    /// <summary>
    /// None is pinned to 4, so its stored numeric value stays fixed.
    /// </summary>
    None = 4,
    TopicName = Topic,
    RecordName = Record,
    TopicRecordName = TopicRecord,
    Null = None,
    SchemaId = None
}
