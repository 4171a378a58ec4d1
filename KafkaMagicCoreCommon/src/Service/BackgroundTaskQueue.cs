/*
 * Holds a single-consumer queue of background work items that can be cancelled either while
 * waiting or while running. Producers enqueue and release a semaphore once per item, and the
 * consumer awaits that semaphore, dequeues, and records the item as the one executing. Cancelling
 * a waiting item clears its WorkId, and DequeueAsync later discards any item without a WorkId. A
 * shared lock guards the queue and the executing item, so lookups and cancellation see a
 * consistent view.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using KafkaMagic.Core.Types.Interfaces;

namespace KafkaMagic.Core.Common.Service
{
    public class BackgroundTaskQueue<TWorkItem> : IBackgroundTaskQueue<TWorkItem> where TWorkItem : class, IQueuedWorkItem
    {
        /// <summary>
        /// Its count equals the number of items enqueued but not yet dequeued, including items
        /// already cancelled.
        /// </summary>
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0); // zero initial count means there are no resources available
        private readonly ConcurrentQueue<TWorkItem> _workItemsInQueue = new ConcurrentQueue<TWorkItem>();
        private readonly object locker = new object();
        private TWorkItem _executingWorkItem;
        public int WaitingCount => _workItemsInQueue.Count;

        public void QueueBackgroundWorkItem(TWorkItem workItem)
        {
            if (workItem == null) throw new ArgumentNullException(nameof(workItem));
            lock (locker) _workItemsInQueue.Enqueue(workItem);
            _signal.Release();
        }

        public async Task<TWorkItem> DequeueAsync(CancellationToken appStoppingToken)
        {
            // Calling for the next item marks the previous one as no longer executing, so it can
            // no longer be cancelled or looked up here.
            _executingWorkItem = null;
            do
            {
                // Throws OperationCanceledException when the token is cancelled.
                await _signal.WaitAsync(appStoppingToken);
                lock (locker)
                {
                    _workItemsInQueue.TryDequeue(out TWorkItem workItem);
                    // An item whose WorkId was cleared by cancellation uses up its semaphore slot
                    // and is dropped, and the loop waits for the next one.
                    _executingWorkItem = (workItem?.WorkId == null) ? null : workItem;
                }
            } while (_executingWorkItem == null);
            return _executingWorkItem;
        }

        public bool CancelBackgroundWorkItem(string workId)
        {
            try
            {
                // cancel works are not executing
                lock (locker)
                {
                    foreach (TWorkItem workItem in _workItemsInQueue)
                    {
                        if (workItem.WorkId == workId)
                        {
                            // Clearing WorkId leaves the item in the queue; DequeueAsync skips it
                            // when it comes out.
                            workItem.WorkId = null;
                            return true;
                        }
                    }
                }

                // cancel work which is executing
                return _executingWorkItem != null && _executingWorkItem.CancelWork(workId);
            }
            catch { return false; }
        }

        public IQueuedWorkItem GetCurrentState(string workId)
        {
            lock (locker)
            {
                // Prefers the executing item when its WorkId matches, otherwise the first queued
                // match, or null if there is none.
                return _executingWorkItem == null || _executingWorkItem.WorkId != workId ? _workItemsInQueue.FirstOrDefault(w => w.WorkId == workId) : _executingWorkItem;
            }
        }
    }
}
