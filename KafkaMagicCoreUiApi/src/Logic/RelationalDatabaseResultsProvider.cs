/*
 * Stores Kafka topic query work items and their per-message results as rows in a relational
 * database through Entity Framework Core, keyed by a store id and a work id. Each method opens its
 * own RelationalStorageResultsContext from the shared configuration, runs one query or write, and
 * disposes it, so tracked entities never carry over between calls. Work descriptors and message
 * contexts are serialized with the configured results encryption key on write and deserialized
 * with the same key on read, so that key must stay the same for stored rows to be readable. Reads
 * rebuild WorkResultsData from the stored descriptor rather than from the separate columns.
 */
using KafkaMagic.Core.Common;
using KafkaMagic.Core.Types;
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.Types.Query;
using KafkaMagic.Core.UiApi.Model.Storage;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace KafkaMagic.Core.UiApi.Logic
{
    public class RelationalDatabaseResultsProvider : IWorkResultsProvider
    {
        /// <summary>
        /// Supplies the context's settings and the encryption key that every serialize and
        /// deserialize call here uses.
        /// </summary>
        readonly ResultsStorageConfiguration _config;

        public RelationalDatabaseResultsProvider(ResultsStorageConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Synchronous, with one SaveChanges per message, so each stored result is its own database
        /// round trip.
        /// </summary>
        public void AddMessageResult(string storeId, string workId, MessageContext context)
        {
            using (var db = new RelationalStorageResultsContext(_config))
            {
                // GetWorkResultsAsync pages these rows by ResultId, which is not set here.
                var entity = new TopicQueryResultEntity
                {
                    StoreId = storeId,
                    WorkId = workId,
                    ResultJson = context.Serialize(this._config.ResultsEncryptionKey!)
                };

                db.TopicQueryResults.Add(entity);
                db.SaveChanges();
            }
        }

        public async Task AddWorkItemAsync(string storeId, QueryWorkDescriptor work)
        {
            using (var db = new RelationalStorageResultsContext(_config))
            {
                var storageEntity = new WorkItemEntity
                {
                    StoreId = storeId,
                    ClusterId = work.ClusterId,
                    Topic = work.Topic,
                    WorkId = work.WorkId,
                    CreatedTime = work.CreatedTime.DateTime,
                    CompletedTime = work.CompletedTime?.DateTime,
                    WorkCompleted = work.WorkCompleted,
                    WorkDescriptorJson = work.Serialize(this._config.ResultsEncryptionKey!)
                };

                db.WorkItems.Add(storageEntity);
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Builds one delete query for the store: items older than the age limit, or any completed
        /// item when there is no age limit. If a count limit is given, the newest candidates up to
        /// that count are spared. Returns true only when at least one row was removed.
        /// </summary>
        public async Task<bool> ClearResults(string storeId, TimeSpan? maxTimeInStore, int? maxItemsInStore)
        {
            using (var db = new RelationalStorageResultsContext(_config))
            {
                IQueryable<WorkItemEntity> doomedItems = db.WorkItems.Where(c => c.StoreId == storeId);

                if (maxTimeInStore != null)
                {
                    DateTimeOffset delTime = DateTimeOffset.UtcNow.Subtract(maxTimeInStore.Value);
                    doomedItems = doomedItems.Where(c => c.CreatedTime < delTime);
                }
                else
                {
                    // Without an age limit only completed items are candidates, so unfinished work
                    // is never purged by count alone.
                    doomedItems = doomedItems.Where(c => c.CompletedTime != null);
                }

                if (maxItemsInStore != null)
                {
                    // Sorting newest first and skipping keeps the newest candidates; with a limit
                    // of 10 and 12 candidates, the 2 oldest are deleted.
                    doomedItems = doomedItems.OrderByDescending(c => c.CreatedTime).Skip(maxItemsInStore.Value);
                }

                var doomedList = await doomedItems.ToListAsync();
                if (doomedList.Any())
                {
                    // Realistically we only expect 1 thing to be purged at a time, but may as well use 
                    // the RemoveRange and plural of Items just in case.
                    db.RemoveRange(doomedList);
                    await db.SaveChangesAsync();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns without error when no matching row exists, so completing unknown work is
        /// silently ignored.
        /// </summary>
        public async Task CompleteWorkAsync(string storeId, QueryWorkDescriptor work, DateTimeOffset completedTime)
        {
            using (var db = new RelationalStorageResultsContext(_config))
            {
                var dbWorkItem = await db.WorkItems.Where(c => c.StoreId == storeId && c.WorkId == work.WorkId).FirstOrDefaultAsync();

                if (dbWorkItem == null)
                {
                    return;
                }

                dbWorkItem.WorkCompleted = work.WorkCompleted;
                // The descriptor's own completion time wins; the passed-in time is used only when
                // the descriptor has none.
                dbWorkItem.CompletedTime = (work.CompletedTime ?? completedTime).DateTime;
                // Re-serializing the whole descriptor keeps the stored JSON in step with the
                // completion columns set above.
                dbWorkItem.WorkDescriptorJson = work.Serialize(this._config.ResultsEncryptionKey!);

                db.WorkItems.Update(dbWorkItem);

                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Returns false when nothing matched; otherwise removes every matching row and returns
        /// true.
        /// </summary>
        public async Task<bool> DeleteWorkItemAsync(string storeId, string workId)
        {
            using (var db = new RelationalStorageResultsContext(_config))
            {
                var doomedItems = await db.WorkItems.Where(c => c.StoreId == storeId && c.WorkId == workId).ToListAsync();
                if (!doomedItems.Any())
                {
                    return false;
                }

                // Realistically we only expect 1 item to be deleted at a time, but may as well use 
                // the RemoveRange and plural of Items just in case.
                db.RemoveRange(doomedItems);
                await db.SaveChangesAsync();

                return true;
            }
        }

        public async Task<WorkResultsData?> GetWorkItemAsync(string storeId, string workId)
        {
            using (var selectDb = new RelationalStorageResultsContext(_config))
            {
                var dbWorkItem = await selectDb.WorkItems.Where(c => c.StoreId == storeId && c.WorkId == workId).FirstOrDefaultAsync();

                // A missing row short-circuits to null here, which the check below turns into a
                // null result.
                var workDescriptor = dbWorkItem?.WorkDescriptorJson.Deserialize<QueryWorkDescriptor>(_config.ResultsEncryptionKey!);

                if (workDescriptor == null)
                {
                    return null;
                }

                return WorkResultsData.FromWorkDescriptor(workDescriptor);
            }
        }

        /// <summary>
        /// startIndex skips that many results in ResultId order; with 25 stored results and
        /// startIndex 20, only the last 5 come back, so a caller can fetch just the results added
        /// since it last asked.
        /// </summary>
        public async Task<WorkResultsData?> GetWorkResultsAsync(string storeId, string workId, int startIndex)
        {
            using (var slimDb = new RelationalStorageResultsContext(this._config))
            {
                var dbWorkItem = await slimDb.WorkItems.Where(c => c.StoreId == storeId && c.WorkId == workId).FirstOrDefaultAsync();

                var workDescriptor = dbWorkItem?.WorkDescriptorJson.Deserialize<QueryWorkDescriptor>(_config.ResultsEncryptionKey!);

                if (workDescriptor == null)
                {
                    return null;
                }

                WorkResultsData response = WorkResultsData.FromWorkDescriptor(workDescriptor);

                var results = await slimDb.TopicQueryResults
                    .Where(c => c.StoreId == storeId && c.WorkId == workId)
                    .OrderBy(r => r.ResultId)
                    .Skip(startIndex)
                    .ToListAsync();

                // Results that deserialize to null are dropped, so the returned list can be
                // shorter than the rows read.
                response.Results = results.Select(r => r?.ResultJson.Deserialize<MessageContext>(this._config.ResultsEncryptionKey!))
                    .Where(m => m != null).ToList();
                return response;
            }
        }

        public async Task<List<WorkResultsData>> ListWorkItemsAsync(string storeId, string? clusterId = null, string? topic = null)
        {
            using (var slimDb = new RelationalStorageResultsContext(_config))
            {
                IQueryable<WorkItemEntity> queryTarget = slimDb.WorkItems.Where(c => c.StoreId == storeId);

                // A null or whitespace cluster id or topic means that filter is not applied.
                if (!String.IsNullOrWhiteSpace(clusterId))
                {
                    queryTarget = queryTarget.Where(c => c.ClusterId == clusterId);
                }

                if (!String.IsNullOrWhiteSpace(topic))
                {
                    queryTarget = queryTarget.Where(c => c.Topic == topic);
                }

                // The filters run in the database; deserialization happens afterwards in memory on
                // every loaded row.
                List<WorkItemEntity> queryResult = await queryTarget.ToListAsync();

                // The trailing Where drops null entries, so the list can hold fewer items than
                // matching rows.
                return queryResult.Select(w => WorkResultsData.FromWorkDescriptor(
                    w?.WorkDescriptorJson.Deserialize<QueryWorkDescriptor>(_config.ResultsEncryptionKey!))
                ).Where(w => w != null).ToList();
            }
        }
    }
}
