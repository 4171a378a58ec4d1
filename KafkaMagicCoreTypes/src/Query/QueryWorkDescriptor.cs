/*
 * Holds the settings and run state of one queued query over a topic's partitions. A caller assigns
 * WorkActionAsync, then RunWorkAsync invokes it with a token that fires on app stop or on
 * CancelWork with this work's id. Each SearchBoundaries tracks one partition's bounds and
 * counters, which may be updated concurrently. GetState snapshots them all for progress reports.
 */
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Interfaces;

namespace KafkaMagic.Core.Types.Query;

public class QueryWorkDescriptor : IQueuedWorkItem
{
    /// <summary>
    /// Created along with the work item, so CancelWork can fire it at any time; it is one of the
    /// two inputs to the linked source.
    /// </summary>
    private readonly CancellationTokenSource _workCancellationSource = new ();
    /// <summary>
    /// Assigned only inside RunWorkAsync and disposed when the action finishes.
    /// </summary>
    private CancellationTokenSource _combinedCancellationSource;
    public DateTimeOffset CreatedTime { get; set; } = DateTimeOffset.UtcNow;
    
    /// <summary>
    /// Skipped by JSON and write-only from outside. RunWorkAsync is its only reader, and a null
    /// delegate there throws NullReferenceException.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public Func<QueryWorkDescriptor, CancellationToken, Task> WorkActionAsync { private get; set; }
    
    public string WorkId { get; set; }
    
    public string? ClusterId { get; set; }
    
    public string Topic { get; set; }
    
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
    
    public string? Exception { get; set; }
    
    public string? WorkName { get; set; }

    /// <summary>
    /// The linked source is created here, so canceling through CancelWork stops the action only
    /// after this call. It is disposed when the action ends, which unlinks it from the
    /// app-stopping token.
    /// </summary>
    public async Task RunWorkAsync(CancellationToken appStoppingToken)
    {
        // The linked token fires when either the app-stopping token or this work's own source
        // cancels. The using block disposes it after the awaited action completes or throws.
        using (_combinedCancellationSource =
            CancellationTokenSource.CreateLinkedTokenSource(appStoppingToken, _workCancellationSource.Token))
            await WorkActionAsync(this, _combinedCancellationSource.Token);
    }

    public List<PartitionProgressPointer> GetState()
    {
        // Returns one snapshot per boundary, in list order. Select throws ArgumentNullException if
        // Boundaries is null.
        return Boundaries.Select(b => b.GetCurrentPointer()).ToList();
    }

    public bool CancelWork(string workId)
    {
        // Only a matching id triggers the cancel; any other id returns false and leaves this work
        // running.
        if (workId == WorkId && _workCancellationSource != null)
        {
            _workCancellationSource.Cancel();
            return true;
        }
        return false;
    }
}

/// <summary>
/// Search range for one partition, with inclusive offset and timestamp bounds, live counters and a
/// current-position pointer.
/// </summary>
public class SearchBoundaries
{
    public int PartitionId { get; set; }
    
    public long? LowIncl { get; set; }
    
    public DateTimeOffset? LowInclTimestamp { get; set; }
    
    public long? HighIncl { get; set; }
    
    public DateTimeOffset? HighInclTimestamp { get; set; }

    private long _processed;
    private long _found;

    public long ProcessedCount
    {
        get => _processed;
        set => _processed = value;
    }
    public long FoundCount
    {
        get => _found;
        set => _found = value;
    }
    private long? _currentOffset;
    private DateTimeOffset? _currentTimestamp;
    
    /// <summary>
    /// Guards the offset and timestamp pair so a reader never sees one updated without the other.
    /// </summary>
    private readonly object locker = new object();
    
    public void IncrementProcessed()
    {
        Interlocked.Increment(ref _processed);
    }

    public void IncrementFound()
    {
        Interlocked.Increment(ref _found);
    }
    
    public void UpdateCurrentPointer(long? offset, DateTimeOffset? timestamp)
    {
        lock (locker)
        {
            _currentOffset = offset;
            _currentTimestamp = timestamp;
        }
    }

    public PartitionProgressPointer GetCurrentPointer()
    {
        lock (locker)
        {
            // Total counts the offsets in the inclusive range. LowIncl 10 and HighIncl 19 give 10;
            // if either bound is null, Total is 0.
            return new PartitionProgressPointer()
            {
                PartitionId = PartitionId,
                Offset = _currentOffset,
                Timestamp = _currentTimestamp,
                Total = HighIncl.HasValue && LowIncl.HasValue ? HighIncl.Value - LowIncl.Value + 1 : 0L
                , Processed = _processed
                , Found = _found
            };
        }
    }
}
