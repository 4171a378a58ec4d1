/*
 * An ASP.NET Core controller that runs filtered reads of a Kafka topic, or copies of matching
 * messages to another cluster and topic, as queued background work. Each start endpoint validates
 * the request, prunes old results for the caller's store, resolves the cluster configuration and
 * computes per-partition boundaries. It then registers a work descriptor in results storage and
 * enqueues it; the descriptor's delegate later streams matching messages into storage and records
 * completion. Clients poll with the returned work id for info and results, which carry progress
 * pointers, and can cancel or delete the work. Most endpoints catch every exception and return an
 * OperationResponse with Error status rather than an HTTP failure.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using KafkaMagic.Core.Connector.Interfaces;
using KafkaMagic.Core.Types;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.Types.Query;
using KafkaMagic.Core.UiApi.Model;
using KafkaMagic.Core.UiApi.Model.Storage;

using KafkaMagic.Core.Types.Automation;

namespace KafkaMagic.Core.UiApi.Controllers
{
    /// <summary>
    /// An empty route prefix means each action's full path comes only from its own HttpPost
    /// template, such as api/topic/querystart.
    /// </summary>
    [Route("")]
    [ApiController]
    public class TopicQueryController : ControllerBase
    {
        /// <summary>
        /// The same queue that runs work items also answers cancellation and current-state lookups
        /// by work id.
        /// </summary>
        private readonly IBackgroundTaskQueue<QueryWorkDescriptor> _taskQueue;
        private readonly IClusterConfigProvider _configProvider;
        private readonly ITopicManagementClient _topicMgr;
        /// <summary>
        /// Per-store storage for work items, their streamed message results and their completion
        /// state.
        /// </summary>
        private readonly IWorkResultsProvider _resultStorage;
        /// <summary>
        /// Supplies the age and count limits that are applied to a store before each new query or
        /// copy starts.
        /// </summary>
        private readonly ResultsStorageConfiguration _storageConfig;
        private readonly ILogger _logger;

        /// <summary>
        /// Stays null until _storeId is first read; after that it holds the resolved value,
        /// including an empty string.
        /// </summary>
        private string _storeIdValue;
        // Every config lookup and results-storage call is keyed by this store id, so only callers
        // resolving to the same identity name share results. It falls back to an empty string
        // when there is no identity or name. It is read first while the request runs, so the
        // background work keeps the requesting user's store.
        private string _storeId => _storeIdValue ??= User?.Identities?.FirstOrDefault()?.Name ?? "";

        /// <summary>
        /// The controller keeps the injected services; the logger uses the controller type as its
        /// category.
        /// </summary>
        public TopicQueryController(
            IBackgroundTaskQueue<QueryWorkDescriptor> taskQueue,
            IClusterConfigProvider configProvider,
            ITopicManagementClient topicMgr,
            IWorkResultsProvider resultStorage,
            ResultsStorageConfiguration storageConfig,
            ILoggerFactory loggerFactory)
        {
            _taskQueue = taskQueue;
            _configProvider = configProvider;
            _topicMgr = topicMgr;
            _resultStorage = resultStorage;
            _storageConfig = storageConfig;
            _logger = loggerFactory.CreateLogger<TopicQueryController>();
        }

        /// <summary>
        /// Resolves the configuration and returns per-partition boundaries from
        /// request.StartTimestamp up to a fixed stop time. Progress calculation is always
        /// requested, and nothing is queued or stored.
        /// </summary>
        [HttpPost("api/topic/boundaries")]
        public async Task<OperationResponse<List<SearchBoundaries>>> GetTopicBoundaries(
            [FromBody] TopicQueryRequest request,
            CancellationToken requestCancellationToken)
        {
            try
            {
                ValidateRequest(request);

                // Get configuration from cluster id
                var config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);

                // A missing configuration is reported in Message, while thrown exceptions go into
                // Errors, so clients must check both fields.
                if (config == null)
                {
                    return new OperationResponse<List<SearchBoundaries>>()
                    {
                        Status = OperationStatus.Error,
                        Message = "Cluster configuration was not found."
                    };
                }

                // For example, at 10:00 UTC the stop is 10:00 UTC the following day.
                DateTimeOffset stopTimestamp = DateTimeOffset.UtcNow.AddDays(1);

                List<SearchBoundaries> bounds = await _topicMgr.GetTopicBoundariesAsync(config, request.Topic, request.Partitions, request.StartTimestamp, stopTimestamp, true, requestCancellationToken);

                return new OperationResponse<List<SearchBoundaries>>()
                {
                    Status = OperationStatus.Success,
                    Data = bounds
                };
            }
            catch (Exception ex)
            {
                // Validation failures such as ArgumentNullException, Kafka errors and request
                // cancellation all end up here, reduced to the innermost exception's message.
                return new OperationResponse<List<SearchBoundaries>>()
                {
                    Status = OperationStatus.Error,
                    Errors = new List<string> { ex.GetBaseException().Message }
                };
            }
        }

        /// <summary>
        /// Starts a background query and returns at once with the new work id and the computed
        /// boundaries. Results are fetched later through queryinfo and queryresults.
        /// </summary>
        [HttpPost("api/topic/querystart")]
        public async Task<OperationResponse<TopicQueryResponse>> StartTopicQuery(
            [FromBody] TopicQueryRequest request,
            CancellationToken requestCancellationToken)
        {
            try
            {
                ValidateRequest(request);

                // Clear old results based on age and/or size limit per Store. 
                TimeSpan? maxStorageTime = _storageConfig.MaxTimeInStorageSec.HasValue ? TimeSpan.FromSeconds(_storageConfig.MaxTimeInStorageSec.Value) : null;
                // Pruning runs before the new item is added, so the new work never counts against
                // the limits. With MaxTimeInStorageSec = 3600 the age limit is one hour; an unset
                // value passes null.
                await _resultStorage.ClearResults(storeId: _storeId, maxStorageTime, _storageConfig.MaxResultsInStorage);

                // Get configuration from cluster id
                KafkaClusterConfiguration config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);

                if (config == null)
                {
                    return new OperationResponse<TopicQueryResponse>()
                    {
                        Status = OperationStatus.Error,
                        Message = "Cluster configuration was not found."
                    };
                }

                // Schema-based reading needs a Schema Registry URL; a null SchemaRegistry section
                // counts as missing through the ?. operator.
                if (request.UseSchema)
                {
                    if (string.IsNullOrWhiteSpace(config.SchemaRegistry?.SchemaRegistryUrl))
                    {
                        return new OperationResponse<TopicQueryResponse>()
                        {
                            Status = OperationStatus.Error,
                            Message = "Avro serialization requires Schema Registry Url."
                        };
                    }
                }

                List<SearchBoundaries> bounds;

                // An inner try lets connection failures return a Kafka-specific Message instead of
                // the generic Errors entry from the outer catch.
                try
                {
                    // This flag is false only for an ascending read with neither timestamp set;
                    // for example, Descending true alone makes it true.
                    bool calcProgress = request.Descending || request.StartTimestamp.HasValue || request.StopTimestamp.HasValue;
                    bounds = await _topicMgr.GetTopicBoundariesAsync(config, request.Topic, request.Partitions, request.StartTimestamp, request.StopTimestamp, calcProgress, requestCancellationToken);
                }
                catch (Exception ex)
                {
                    return new OperationResponse<TopicQueryResponse>()
                    {
                        Status = OperationStatus.Error,
                        Message = "Error connecting to Kafka cluster. " + ex.Message
                    };
                }

                // The check comes before anything is stored or queued. If the client has aborted,
                // the OperationCanceledException reaches the outer catch and no work item is
                // created.
                requestCancellationToken.ThrowIfCancellationRequested();

                // The descriptor keeps a reference to bounds, and the same list is returned to the
                // client in the response below.
                QueryWorkDescriptor workItem = CreateQueryWorkItem(request, config, bounds);

                // The work item is stored before it is queued, so its storage entry exists before
                // the background action can add results or complete it.
                await _resultStorage.AddWorkItemAsync(_storeId, workItem);

                // Queued work runs with the queue's own cancellation token, not
                // requestCancellationToken, so it outlives this HTTP request.
                _taskQueue.QueueBackgroundWorkItem(workItem);

                return new OperationResponse<TopicQueryResponse>()
                {
                    Status = OperationStatus.Success,
                    Data = new TopicQueryResponse()
                    {
                        WorkId = workItem.WorkId,
                        Boundaries = bounds
                    }
                };
            }
            catch (Exception ex)
            {
                return new OperationResponse<TopicQueryResponse>()
                {
                    Status = OperationStatus.Error,
                    Errors = new List<string> { ex.GetBaseException().Message }
                };
            }
        }

        /// <summary>
        /// Follows the same flow as StartTopicQuery, but checks the target fields, resolves both
        /// source and target configurations, and queues a mover item. The FeatureBearer
        /// authorization policy is required.
        /// </summary>
        [HttpPost("api/topic/movingstart")]
        [Authorize(Policy = "FeatureBearer")]
        public async Task<OperationResponse<TopicQueryResponse>> StartMoving(
            [FromBody] MovingRequest request,
            CancellationToken requestCancellationToken)
        {
            try
            {
                // ValidateRequest accepts the MovingRequest as a TopicQueryRequest, so only
                // ClusterId and Topic are checked there; the target fields are checked below.
                ValidateRequest(request);

                if (string.IsNullOrWhiteSpace(request.TargetClusterId))
                {
                    // The parameter name becomes part of the exception message, which the outer
                    // catch returns in Errors.
                    throw new ArgumentNullException("TargetClusterId");
                }

                if (string.IsNullOrWhiteSpace(request.TargetTopic))
                {
                    throw new ArgumentNullException("TargetTopic");
                }

                // Clear old results based on age and/or size limit per Store. 
                TimeSpan? maxStorageTime = _storageConfig.MaxTimeInStorageSec.HasValue ? TimeSpan.FromSeconds(_storageConfig.MaxTimeInStorageSec.Value) : null;
                await _resultStorage.ClearResults(storeId: _storeId, maxStorageTime, _storageConfig.MaxResultsInStorage);

                // Get configuration from cluster id
                KafkaClusterConfiguration config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);

                if (config == null)
                {
                    return new OperationResponse<TopicQueryResponse>()
                    {
                        Status = OperationStatus.Error,
                        Message = "Source Cluster configuration was not found."
                    };
                }

                // Get target configuration from cluster id
                KafkaClusterConfiguration targetConfig = await _configProvider.GetConfigurationAsync(_storeId, request.TargetClusterId);

                if (targetConfig == null)
                {
                    return new OperationResponse<TopicQueryResponse>()
                    {
                        Status = OperationStatus.Error,
                        Message = "Target Cluster configuration was not found."
                    };
                };

                List<SearchBoundaries> bounds;

                try
                {
                    bool calcProgress = request.Descending || request.StartTimestamp.HasValue || request.StopTimestamp.HasValue;
                    // Boundaries are computed on the source cluster only; the target cluster is
                    // not contacted until the work runs.
                    bounds = await _topicMgr.GetTopicBoundariesAsync(config, request.Topic, request.Partitions, request.StartTimestamp, request.StopTimestamp, calcProgress, requestCancellationToken);
                }
                catch (Exception ex)
                {
                    return new OperationResponse<TopicQueryResponse>()
                    {
                        Status = OperationStatus.Error,
                        Message = "Error connecting to Kafka cluster. " + ex.Message
                    };
                }

                requestCancellationToken.ThrowIfCancellationRequested();

                MoverWorkDescriptor workItem = CreateMoverWorkItem(request, config, targetConfig, bounds);

                await _resultStorage.AddWorkItemAsync(_storeId, workItem);

                _taskQueue.QueueBackgroundWorkItem(workItem);

                return new OperationResponse<TopicQueryResponse>()
                {
                    Status = OperationStatus.Success,
                    Data = new TopicQueryResponse()
                    {
                        WorkId = workItem.WorkId,
                        Boundaries = bounds
                    }
                };
            }
            catch (Exception ex)
            {
                return new OperationResponse<TopicQueryResponse>()
                {
                    Status = OperationStatus.Error,
                    Errors = new List<string> { ex.GetBaseException().Message }
                };
            }
        }

        /// <summary>
        /// Reads the stored work item by id within the caller's store and returns it through
        /// WorkResultsResponse.FromWorkResultsData.
        /// </summary>
        [HttpPost("api/topic/queryinfo")]
        public async Task<OperationResponse<WorkResultsResponse>> GetTopicQueryInfo([FromBody] TopicQueryResultsRequest request)
        {
            try
            {
                WorkResultsData results = await _resultStorage.GetWorkItemAsync(_storeId, request.WorkId);

                return new OperationResponse<WorkResultsResponse>()
                {
                    Status = OperationStatus.Success,
                    Data = WorkResultsResponse.FromWorkResultsData(results)
                };
            }
            catch (Exception ex)
            {
                return new OperationResponse<WorkResultsResponse>()
                {
                    Status = OperationStatus.Error,
                    Errors = new List<string> { ex.GetBaseException().Message }
                };
            }
        }

        /// <summary>
        /// Returns stored results from StartIndex onward, together with progress pointers. While
        /// the work runs, the pointers come from the live queue state; once it completes, they come
        /// from the stored boundaries.
        /// </summary>
        [HttpPost("api/topic/queryresults")]
        public async Task<OperationResponse<WorkResultsResponse>> GetTopicQueryResults([FromBody] TopicQueryResultsRequest request)
        {
            try
            {
                // First get current state and abort early in case work item has already been removed.  

                var currentState = (QueryWorkDescriptor)_taskQueue.GetCurrentState(request.WorkId);
                // The cast also covers mover items, because MoverWorkDescriptor is queued as a
                // QueryWorkDescriptor. If the queue no longer holds the work id, the null
                // propagation leaves progressPointers null.
                List<PartitionProgressPointer> progressPointers = currentState?.Boundaries?.Select(b => b.GetCurrentPointer())?.ToList();

                // StartIndex lets a polling client fetch only results it has not yet received.
                WorkResultsData results = await _resultStorage.GetWorkResultsAsync(
                    storeId: _storeId,
                    workId: request.WorkId,
                    startIndex: request.StartIndex);

                var response = WorkResultsResponse.FromWorkResultsData(results);

                // A null response here means the store has no usable entry for this work id.
                if (response == null)
                {
                    return new OperationResponse<WorkResultsResponse>()
                    {
                        Status = OperationStatus.Error,
                        Errors = new List<string> { "Please reload browser window" }
                    };
                }

                // Update boundaries with current progress.

                if (response.WorkCompleted)
                {
                    // Work item completed, no need to for current state - get it from results.
                    progressPointers = GetProgressFromResults(results);
                }

                // While the work is still running, this may be null if the queue has already
                // dropped the item.
                response.ProgressPointers = progressPointers;

                return new OperationResponse<WorkResultsResponse>()
                {
                    Status = OperationStatus.Success,
                    Data = response
                };
            }
            catch (Exception ex)
            {
                return new OperationResponse<WorkResultsResponse>()
                {
                    Status = OperationStatus.Error,
                    Errors = new List<string> { ex.GetBaseException().Message }
                };
            }
        }

        /// <summary>
        /// Builds one pointer per stored boundary, in boundary order, from the final state saved at
        /// completion.
        /// </summary>
        private List<PartitionProgressPointer> GetProgressFromResults(WorkResultsData results)
        {
            return results.Boundaries.Select(b => { return b.GetCurrentPointer(); }).ToList();
        }

        /// <summary>
        /// Always reports Success; Data carries whatever the queue returns for the cancellation
        /// attempt, so false does not produce an error status.
        /// </summary>
        [HttpPost("api/topic/querycancel")]
        public OperationResponse<bool> CancelTopicQuery([FromBody] WorkItemRequest request)
        {
            bool result = _taskQueue.CancelBackgroundWorkItem(request.WorkId);
                
            return new OperationResponse<bool>()
            {
                Status = OperationStatus.Success,
                Data = result,
            };
        }

        /// <summary>
        /// Unlike most other endpoints, this one has no catch, so a storage exception propagates to
        /// the ASP.NET Core pipeline instead of becoming an OperationResponse error.
        /// </summary>
        [HttpPost("api/topic/querydelete")]
        public async Task<OperationResponse<bool>> DeleteTopicQueryResults([FromBody] WorkItemRequest request)
        {
            bool result = await _resultStorage.DeleteWorkItemAsync(_storeId, request.WorkId);

            return new OperationResponse<bool>()
            {
                Status = OperationStatus.Success,
                Data = result,
            };
        }

        /// <summary>
        /// Copies the request into a descriptor with a fresh 32-hex-digit work id and Ascending set
        /// to the inverse of Descending. The attached delegate runs later on the background queue
        /// and uses the captured config, storage and store id.
        /// </summary>
        private QueryWorkDescriptor CreateQueryWorkItem(
            TopicQueryRequest request,
            KafkaClusterConfiguration config,
            List<SearchBoundaries> bounds)
        {
            return new QueryWorkDescriptor()
            {
                WorkId = Guid.NewGuid().ToString("N"),
                ClusterId = request.ClusterId,
                Topic = request.Topic,
                PartitionRequest = request.Partitions,
                StartTimestamp = request.StartTimestamp,
                StopTimestamp = request.StopTimestamp,
                Boundaries = bounds,
                Ascending = !request.Descending,
                FilterScript = request.FilterScript,
                MaxResults = request.MaxResults,
                UseSchema = request.UseSchema,
                WorkActionAsync = async (work, workCancellationToken) =>
                {
                    // Execute query work item.
                    try
                    {
                        // Each matching message context is handed to AddMessageResult as it is
                        // read. The read uses the boundaries object held by the descriptor, which
                        // is the same object GetTopicQueryResults reads pointers from.
                        await _topicMgr.ReadFilteredMessagesFromTopicAsync(
                            config,
                            work.Topic,
                            work.Boundaries,
                            work.Ascending,
                            work.FilterScript,
                            work.MaxResults,
                            work.UseSchema,
                            context => _resultStorage.AddMessageResult(_storeId, work.WorkId, context),  // This is the consumer action, adding records asynchronously as they arrive. 
                            workCancellationToken
                            );
                    }
                    catch (ValidationException validationException)
                    {
                        // A ValidationException marks the work as Warning rather than Error and is
                        // logged only at Debug level.
                        work.Status = OperationStatus.Warning;
                        work.Exception = validationException.Message;
                        _logger.LogDebug(validationException, $"Warning executing topic query work item {work?.WorkId}.");
                    }
                    catch (Exception ex)
                    {
                        // Any other failure, including cancellation surfacing as an exception,
                        // marks the work as Error with the innermost message.
                        work.Status = OperationStatus.Error;
                        work.Exception = ex.GetBaseException().Message;
                        _logger.LogDebug(ex, $"Error executing topic query work item {work?.WorkId}.");
                    }
                    // update query completion
                    finally
                    {
                        // Completion is recorded on success, warning and error alike, so polling
                        // clients always see WorkCompleted once the action finishes.
                        work.CompletedTime = DateTimeOffset.UtcNow;
                        work.WorkCompleted = true;
                        // A failure to persist completion is logged and swallowed, so the finally
                        // block never throws out of the background action.
                        try
                        {
                            // CompletedTime and the timestamp passed here come from two separate
                            // UtcNow reads and may differ slightly.
                            await _resultStorage.CompleteWorkAsync(_storeId, work, DateTimeOffset.UtcNow);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, $"Error completing work item {work?.WorkId}.");
                        }
                    }
                },

            };
        }

        /// <summary>
        /// Builds the same fields as CreateQueryWorkItem, plus the target, schema and compression
        /// settings. Its delegate reads from sourceConfig and, per message, calls PublishMoverItem
        /// with both configurations.
        /// </summary>
        private MoverWorkDescriptor CreateMoverWorkItem(
                    MovingRequest request,
                    KafkaClusterConfiguration sourceConfig,
                    KafkaClusterConfiguration targetConfig,
                    List<SearchBoundaries> bounds)
        {
            return new MoverWorkDescriptor()
            {
                WorkId = Guid.NewGuid().ToString("N"),
                ClusterId = request.ClusterId,
                Topic = request.Topic,
                PartitionRequest = request.Partitions,
                StartTimestamp = request.StartTimestamp,
                StopTimestamp = request.StopTimestamp,
                Boundaries = bounds,
                Ascending = !request.Descending,
                FilterScript = request.FilterScript,
                MaxResults = request.MaxResults,
                UseSchema = request.UseSchema,

                TestOnly = request.TestOnly,
                TargetClusterId = request.TargetClusterId,
                TargetTopic = request.TargetTopic,
                UseTargetSchema = request.UseTargetSchema,
                CopyExactBytes = request.CopyExactBytes,

                TargetSubject = request.TargetSubject,
                TargetId = request.TargetId,
                SubjectNameStrategy = request.SubjectNameStrategy,
                CompressionType = request.CompressionType,
                CompressionLevel = request.CompressionLevel,

                WorkActionAsync = async (workDesc, workCancellationToken) =>
                {
                    // The queue hands the delegate a base-typed descriptor, and the as cast
                    // exposes the mover-only fields such as TestOnly.
                    var work = workDesc as MoverWorkDescriptor;

                    // Execute query work item.
                    try
                    {
                        // This stays null unless TestOnly is set. In test mode the target topic
                        // names are fetched once here and passed to every PublishMoverItem call.
                        List<string> targetTopics = null;

                        // Enumerate target cluster topics once.
                        if (work.TestOnly)
                        {
                            ClusterMetadata metadata = await _topicMgr.GetClusterMetadataAsync(targetConfig);
                            targetTopics = metadata.Topics.Select(t => t.Topic).ToList();
                        }

                        await _topicMgr.ReadFilteredMessagesFromTopicAsync(
                                sourceConfig,
                                work.Topic,
                                work.Boundaries,
                                work.Ascending,
                                work.FilterScript,
                                work.MaxResults,
                                work.UseSchema,
                                context =>
                                {
                                    try
                                    {
                                        // The publish flag is !TestOnly. The message is added to
                                        // results only after PublishMoverItem returns, so a
                                        // message whose publish throws is not recorded.
                                        _topicMgr.PublishMoverItem(context, work, sourceConfig, targetConfig, !work.TestOnly, targetTopics);
                                        _resultStorage.AddMessageResult(_storeId, work.WorkId, context);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Instead of listening for system cancellation we may as well 
                                        // stop the tool if we encounter a serializer failure

                                        work.Status = OperationStatus.Error;
                                        // The Status and Exception set here are what
                                        // CompleteWorkAsync later persists, unless the outer catch
                                        // replaces them.
                                        work.Exception = ex.GetBaseException().Message;

                                        work.CancelWork(work.WorkId);
                                    }
                                },
                                workCancellationToken
                                );
                    }
                    catch (Exception ex)
                    {
                        // Mover failures are logged at Error level, and there is no separate
                        // Warning path for ValidationException as there is for queries.
                        work.Status = OperationStatus.Error;
                        work.Exception = ex.GetBaseException().Message;
                        _logger.LogError(ex, $"Error executing topic query work item {work?.WorkId}.");
                    }
                    // update query completion
                    finally
                    {
                        // As with queries, completion is marked and persisted whether the copy
                        // succeeded, failed or was cancelled.
                        work.CompletedTime = DateTimeOffset.UtcNow;
                        work.WorkCompleted = true;
                        try
                        {
                            await _resultStorage.CompleteWorkAsync(_storeId, work, DateTimeOffset.UtcNow);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, $"Error completing work item {work?.WorkId}.");
                        }
                    }
                },

            };
        }

        #region validations
        /// <summary>
        /// Rejects a null request, or a ClusterId or Topic that is null, empty or whitespace, with
        /// ArgumentNullException. The callers' outer catch turns these into Errors entries.
        /// </summary>
        private static void ValidateRequest(TopicQueryRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (string.IsNullOrWhiteSpace(request.ClusterId))
            {
                throw new ArgumentNullException("ClusterId");
            }
            if (string.IsNullOrWhiteSpace(request.Topic))
            {
                throw new ArgumentNullException("Topic");
            }
        }
        #endregion
    }
}
