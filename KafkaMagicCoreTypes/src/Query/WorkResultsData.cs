/*
 * Result view of a query work item: the descriptor's settings and status plus a Results list.
 * FromWorkDescriptor builds the view by copying fields.
 */
using System.Collections.Concurrent;
using KafkaMagic.Core.Types.Cluster;

namespace KafkaMagic.Core.Types.Query;

public class WorkResultsData
{
    public string WorkId { get; set; }
    
    public string WorkName { get; set; }
    
    public string ClusterId { get; set; }
    
    public string Topic { get; set; }
    
    /// <summary>
    /// FromWorkDescriptor replaces this UtcNow initializer with the work's own creation time.
    /// </summary>
    public DateTimeOffset CreatedTime { get; set; } = DateTimeOffset.UtcNow;
    
    public List<PartitionOffsetsRequest> PartitionRequest { get; set; }
    
    public DateTimeOffset? StartTimestamp { get; set; }
    
    public DateTimeOffset? StopTimestamp { get; set; }
    
    public List<SearchBoundaries> Boundaries { get; set; }
    
    public bool Ascending { get; set; }
    
    public string? FilterScript { get; set; }
    
    public int MaxResults { get; set;}
    
    /// <summary>
    /// Only used in Data Copy
    /// </summary>
    public bool UseSchema { get; set; }
    
    public bool WorkCompleted { get; set; }
    
    public DateTimeOffset? CompletedTime { get; set; }
    
    public OperationStatus Status { get; set; }
    
    public string? ExceptionMessage { get; set; }
    
    public List<MessageContext> Results { get; set; }

    /// <summary>
    /// Returns null for a null input. Otherwise it copies each field and renames Exception to
    /// ExceptionMessage. Boundaries and PartitionRequest become the same list objects the work item
    /// holds, so their counters keep moving while the work runs. Results is not set here and stays
    /// null.
    /// </summary>
    public static WorkResultsData? FromWorkDescriptor(QueryWorkDescriptor? work)
    {
        if (work is null)
        {
            return null;
        }
        return new WorkResultsData()
        {
            Ascending = work.Ascending,
            Boundaries = work.Boundaries,
            ClusterId = work.ClusterId,
            CompletedTime = work.CompletedTime,
            CreatedTime = work.CreatedTime,
            ExceptionMessage = work.Exception,
            Status = work.Status,
            FilterScript = work.FilterScript,
            UseSchema = work.UseSchema,
            MaxResults = work.MaxResults,
            PartitionRequest = work.PartitionRequest,
            StartTimestamp = work.StartTimestamp,
            StopTimestamp = work.StopTimestamp,
            Topic = work.Topic,
            WorkCompleted = work.WorkCompleted,
            WorkId = work.WorkId,
            WorkName = work.WorkName,
        };
    }
}
