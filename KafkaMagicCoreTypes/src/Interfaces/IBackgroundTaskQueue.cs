/*
 * Declares a queue of work items: items are enqueued, awaited with DequeueAsync under a stopping
 * token, cancelled by id, and looked up for state.
 */
using System.Threading;
using System.Threading.Tasks;

namespace KafkaMagic.Core.Types.Interfaces;

public interface IBackgroundTaskQueue<TWorkItem> where TWorkItem : class, IQueuedWorkItem
{
    public int WaitingCount { get; }
    public void QueueBackgroundWorkItem(TWorkItem workItem);
    public Task<TWorkItem> DequeueAsync(CancellationToken appStoppingToken);
    public bool CancelBackgroundWorkItem(string workId);

    public IQueuedWorkItem GetCurrentState(string workId);

}
