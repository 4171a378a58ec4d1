using KafkaMagic.Core.Types.Query;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace KafkaMagic.Core.Types.Interfaces;

public interface IWorkResultsProvider
{
    /// <summary>
    /// Records a query so message results can be added under its workId.
    /// </summary>
    Task AddWorkItemAsync(string storeId, QueryWorkDescriptor work);
    /// <summary>
    /// Synchronous, since it runs for each matching message during a search.
    /// </summary>
    void AddMessageResult(string storeId, string workId, MessageContext context);
    Task<WorkResultsData?> GetWorkItemAsync(string storeId, string workId);
    /// <summary>
    /// startIndex lets callers page results, fetching only those after what they have.
    /// </summary>
    Task<WorkResultsData?> GetWorkResultsAsync(string storeId, string workId, int startIndex);
    Task<bool> DeleteWorkItemAsync(string storeId, string workId);
    Task<List<WorkResultsData>> ListWorkItemsAsync(string storeId, string? clusterId = null, string? topic = null);
    Task CompleteWorkAsync(string storeId, QueryWorkDescriptor work, DateTimeOffset completedTime);
    /// <summary>
    /// Implements cleanup of old results by specified conditions
    /// </summary>
    /// <param name="storeId">The logical Id of the result store</param>
    /// <param name="timeframeInStore">Timespan for keeping all the work descriptors regardless of the max results setting</param>
    /// <param name="maxItemsInStore">Max number of work descriptors to keep</param>
    /// <returns>Completion status</returns>
    Task<bool> ClearResults(string storeId, TimeSpan? timeframeInStore, int? maxItemsInStore);
}
