/*
 * Counts processed and found items with atomic increments against a settable total.
 */
namespace KafkaMagic.Core.Types.Query;

public class ProgressCounts
{
    private long _processed;
    private long _found;
    public long Total { get; set; }

    public long Found => _found;

    public long Processed => _processed;

    public void IncrementProcessed()
    {
        Interlocked.Increment(ref _processed);
    }

    public void IncrementFound()
    {
        Interlocked.Increment(ref _found);
    }
    
    /// <summary>
    /// Returns percent done as a double. For example, 25 processed of 200 gives 12.5. A Total of
    /// zero gives infinity, or NaN when nothing has been processed.
    /// </summary>
    public double GetProgress()
    {
        return 100.0d * _processed / Total;
    }
}
