/*
 * Keeps query work items and the messages captured for them in process memory. Each entry is keyed
 * by store id plus work id, so several stores share one dictionary. A work item must be registered
 * with AddWorkItemAsync before AddMessageResult can add to it. CompleteWorkAsync stamps
 * completion, the Get and List methods return WorkResultsData snapshots, and ClearResults and
 * DeleteWorkItemAsync remove entries. Every public method locks the instance, so appends, reads
 * and removals run one at a time, which also guards the plain result list inside each item.
 */
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.Types.Query;
using KafkaMagic.Core.UiApi.Model.Storage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace KafkaMagic.Core.UiApi.Logic
{
    public class InMemoryResultsProvider : IWorkResultsProvider
    {
        /// <summary>
        /// Keys come from CreateWsKey. Each value also stores its own store id, so store-wide
        /// queries can filter on it without taking keys apart.
        /// </summary>
        private readonly ConcurrentDictionary<string, WorkItemStorage> _workItems = new ConcurrentDictionary<string, WorkItemStorage>();

        public void AddMessageResult(string storeId, string workId, MessageContext context)
        {
            var key = CreateWsKey(storeId, workId);

            // Results is an ordinary List, so appends must stay under the same lock that readers
            // take.
            lock (this)
            {
                // Messages for work that was never registered, or was already removed, throw
                // instead of creating a new entry.
                if (!_workItems.TryGetValue(key, out var item))
                    throw new ResultsStorageException("Work item data not found in results storage.");

                item.Results.Add(context);
            }
        }

        public Task AddWorkItemAsync(string storeId, QueryWorkDescriptor work)
        {
            var item = new WorkItemStorage
            {
                StoreId = storeId,
                Work = work,
                Results = new List<MessageContext>()
            };

            var key = CreateWsKey(storeId, work.WorkId);
            lock (this)
            {
                // TryAdd leaves an existing entry in place, so registering the same store and work
                // id twice keeps the first item and its results.
                _workItems.TryAdd(key, item);
                return Task.CompletedTask;
            }
        }

        private static string CreateWsKey(string storeId, string workId)
        {
            // For store "A" and work "7" the key is "keyA~7".
            return GetStoreKey(storeId) + workId;
        }

        private static string GetStoreKey(string storeId) { return $"key{storeId}~"; }

        public Task<bool> ClearResults(string storeId, TimeSpan? maxTimeInStore, int? maxItemsInStore)
        {
            lock (this)
            {
                // These queries are lazy and only run at ToList below, which happens before any
                // removal, so the dictionary is not changed while it is being read.
                var storeItems = _workItems.Where(w => w.Value.StoreId == storeId);

                IEnumerable<KeyValuePair<string, WorkItemStorage>> itemsToDelete;
                // With a time limit, the candidates are items created before now minus the limit,
                // finished or not. Without one, the candidates are all completed items.
                if (maxTimeInStore.HasValue)
                {
                    var delTime = DateTimeOffset.UtcNow.Subtract(maxTimeInStore.Value);
                    itemsToDelete = storeItems.Where(w => w.Value.Work.CreatedTime < delTime);
                }
                else
                {
                    itemsToDelete = storeItems.Where(w => w.Value.Work.CompletedTime.HasValue);
                }

                // The count limit only trims the candidate set. Sorted newest first, the first
                // maxItemsInStore candidates are kept and the rest are deleted. For example, 15
                // candidates with a limit of 10 deletes the 5 oldest, and a limit of 0 deletes
                // them all.
                if (maxItemsInStore.HasValue)
                    itemsToDelete = itemsToDelete.OrderByDescending(w => w.Value.Work.CreatedTime).Skip(maxItemsInStore.Value);

                var items = itemsToDelete.ToList();
                // False tells the caller that nothing matched and nothing was removed.
                if (!items.Any())
                    return Task.FromResult(false);

                foreach (var item in items)
                    _workItems.TryRemove(item.Key, out _);

                return Task.FromResult(true);
            }
        }

        public Task CompleteWorkAsync(string storeId, QueryWorkDescriptor work, DateTimeOffset completedTime)
        {
            var key = CreateWsKey(storeId, work.WorkId);
            lock (this)
            {
                // Unknown keys are ignored without error. The completedTime argument is used only
                // when the passed descriptor has no CompletedTime of its own.
                if (_workItems.TryGetValue(key, out var item))
                {
                    item.Work.WorkCompleted = work.WorkCompleted;
                    item.Work.CompletedTime = work.CompletedTime ?? completedTime;
                }

                return Task.CompletedTask;
            }
        }

        public Task<bool> DeleteWorkItemAsync(string storeId, string workId)
        {
            var key = CreateWsKey(storeId, workId);
            lock (this)
            {
                bool found = _workItems.TryRemove(key, out _);
                return Task.FromResult(found);
            }
        }

        public Task<WorkResultsData> GetWorkItemAsync(string storeId, string workId)
        {
            var key = CreateWsKey(storeId, workId);
            WorkResultsData work = null;

            lock (this)
            {
                if (_workItems.TryGetValue(key, out var item))
                    work = WorkResultsData.FromWorkDescriptor(item.Work);

                return Task.FromResult(work);
            }
        }

        public Task<WorkResultsData> GetWorkResultsAsync(string storeId, string workId, int startIndex)
        {
            var key = CreateWsKey(storeId, workId);
            WorkResultsData work = null;

            lock (this)
            {
                if (_workItems.TryGetValue(key, out var item))
                {
                    work = WorkResultsData.FromWorkDescriptor(item.Work);
                    // startIndex counts positions in the stored list, including any null entries,
                    // which are dropped only after skipping.
                    work.Results = item.Results.Skip(startIndex).Where(m => m != null).ToList();
                }

                return Task.FromResult(work);
            }
        }

        public Task<List<WorkResultsData>> ListWorkItemsAsync(string storeId, string clusterId = null, string topic = null)
        {
            lock (this)
            {
                var store = _workItems.Where(w => w.Value.StoreId == storeId);
                // Null or blank filters are skipped, so they match every item in the store.
                if (!String.IsNullOrWhiteSpace(clusterId))
                    store = store.Where(c => c.Value.Work.ClusterId == clusterId);
                if (!String.IsNullOrWhiteSpace(topic))
                    store = store.Where(c => c.Value.Work.Topic == topic);

                var kvItems = store.ToList();
                // Any null produced from a stored descriptor is left out of the returned list.
                var items = kvItems.Select(w => WorkResultsData.FromWorkDescriptor(w.Value?.Work)).Where(w => w != null).ToList();
                return Task.FromResult(items);
            }
        }
    }
}
