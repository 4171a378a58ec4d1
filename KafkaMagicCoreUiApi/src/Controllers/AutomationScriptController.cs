/*
 * Exposes HTTP endpoints that start automation scripts as background work, report their
 * accumulated output, and cancel them. Starting a script validates the request, builds a work
 * descriptor with a new executor and the configured timeout, records it in a process-wide results
 * store, and then hands it to the background task queue. Each start points the connector's
 * progress callback at the newest descriptor, so progress reports are appended to that item's
 * results. The results endpoint finds a descriptor by work id and merges its stored strings into
 * one indented JSON array. The store is static, so it is shared by every controller instance and
 * request, and its size is held near a small cap.
 */
using KafkaMagic.Core.UiApi.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using System;
using KafkaMagic.Core.Types;
using Newtonsoft.Json.Linq;
using KafkaMagic.Core.Types.Automation;
using KafkaMagic.Core.Types.Interfaces;

namespace KafkaMagic.Core.UiApi.Controllers
{
    [Route("")]
    [ApiController]
    [Authorize(Policy = "FeatureBearer")]
    public class AutomationScriptController : ControllerBase
    {
        /// <summary>
        /// Static because controller instances are created per request. Holds both queued and
        /// finished descriptors in creation order, with the oldest at the head.
        /// </summary>
        private static readonly ConcurrentQueue<ScriptWorkDescriptor> _scriptWorkResults = new ConcurrentQueue<ScriptWorkDescriptor>();
        private readonly IAutomationScriptConnector _connector;
        private readonly IScriptEngineFactory _engineFactory;
        private readonly IBackgroundTaskQueue<ScriptWorkDescriptor> _taskQueue;
        private readonly ILogger _logger;
        private readonly TimeSpan _scriptTimeout;
        private readonly int _maxResultsInStorage;


        public AutomationScriptController(IAutomationScriptConnector connector,
                                          IScriptEngineFactory engineFactory,
                                          IBackgroundTaskQueue<ScriptWorkDescriptor> taskQueue,
                                          ILoggerFactory loggerFactory,
                                          IConfiguration config)
        {
            _connector = connector;
            _engineFactory = engineFactory;
            _taskQueue = taskQueue;
            _logger = loggerFactory.CreateLogger<AutomationScriptController>();
            // Cap used by AddWorkItemToResultsStorage when deciding whether to evict the oldest
            // entry.
            _maxResultsInStorage = 5;
            double timeoutSeconds;
            // Only a positive number parsed from SCRIPT_TIMEOUT_SEC is used. For example, "90"
            // gives 90 seconds, while "0", "-5" or a missing key fall back to 30 minutes.
            if (Double.TryParse(config["SCRIPT_TIMEOUT_SEC"], out timeoutSeconds) && timeoutSeconds > 0)
            {
                _scriptTimeout = TimeSpan.FromSeconds(timeoutSeconds);
            }
            else  _scriptTimeout = TimeSpan.FromMinutes(30);
        }

        private void AddWorkItemToResultsStorage(ScriptWorkDescriptor workItem)
        {
            // Items still waiting in the task queue are subtracted from the count, so they do not
            // use up the cap. For example, with 7 stored and 2 waiting, 7 - 2 = 5 reaches the cap,
            // so the head entry is removed whatever its state. At most one entry is removed per
            // call.
            if(_scriptWorkResults.Count - _taskQueue.WaitingCount >= _maxResultsInStorage)
            {
                ScriptWorkDescriptor removed;
                _scriptWorkResults.TryDequeue(out removed);
            }
            _scriptWorkResults.Enqueue(workItem);
        }

        private ScriptWorkDescriptor GetWorkItemFromResultsStorage(string workId)
        {
            // Scans the store for an exact work id match. Returns null when the id was never
            // stored or has already been evicted.
            return _scriptWorkResults.FirstOrDefault(w => w.WorkId == workId);
        }

        [HttpPost]
        [Route("api/script/start")]
        public OperationResponse<AutomationScriptResponse> StartAutomationScript(AutomationScriptRequest request)
        {
            try
            {
                // A blank script throws here. The catch below turns that into an IncorrectInput
                // response carrying the message.
                ValidateScriptRequest(request);

                var workItem = CreateWorkItem(request);

                _taskQueue.QueueBackgroundWorkItem(workItem);

                return new OperationResponse<AutomationScriptResponse>()
                {
                    Status = OperationStatus.Succeeded,
                    Data = new AutomationScriptResponse()
                    {
                        WorkId = workItem.WorkId,
                    }
                };
            }
            catch (Exception ex)
            {
                // Every failure on this path, including validation, is reported to the caller as
                // IncorrectInput.
                _logger.LogWarning(ex, "Error queuing automation script.");

                return new OperationResponse<AutomationScriptResponse>()
                {
                    Status = OperationStatus.IncorrectInput,
                    Errors = new List<string>() { ex.Message }
                };
            }
        }

        private ScriptWorkDescriptor CreateWorkItem(AutomationScriptRequest request)
        {
            var workItem = new ScriptWorkDescriptor()
                          {
                              WorkId = Guid.NewGuid().ToString("N"),
                              CreatedTime = DateTimeOffset.UtcNow,
                              WorkScript = request.Script,
                              ValidateOnly = request.ValidateOnly,
                              ScriptEcecutor = _engineFactory.CreateEcecutor(_connector),
                              ScriptTimeout = _scriptTimeout
                          };

            // Assigning replaces any callback set by an earlier start on the same connector. Each
            // report is stored as a raw string in this item's Results.
            _connector.ProcessProgressReport = (dataJson) => { workItem.AddResultJson(dataJson); };
            
            // The item is stored before the caller queues it, so its id can be looked up as soon
            // as it is returned.
            AddWorkItemToResultsStorage(workItem);

            return workItem;
        }

        [HttpPost]
        [Route("api/script/results")]
        public OperationResponse<AutomationScriptResponse> GetAutomationScriptResults(AutomationScriptRequest request)
        {
            try
            {
                var workItem = GetWorkItemFromResultsStorage(request.WorkId);

                if(workItem != null)
                {

                    return new OperationResponse<AutomationScriptResponse>()
                    {
                        Status = OperationStatus.Succeeded,
                        Data = new AutomationScriptResponse()
                        {
                            WorkId = workItem.WorkId,
                            CreatedTime = workItem.CreatedTime,
                            Results = CombineResultsJson(workItem.Results),
                            WorkCompleted = workItem.WorkCompleted,
                            CompletedTime = workItem.CompletedTime,
                            ExceptionMessage = workItem.Exception,
                            Status = workItem.Status,
                        }                      
                    };
                }
                else
                {
                    // Evicted and unknown ids both end up here.
                    return new OperationResponse<AutomationScriptResponse>()
                    {
                        Status = OperationStatus.IncorrectInput,
                        Errors = new List<string>() { $"Work item not found in the results storage. Probably is over single user limit." }
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error getting Automation Script results");

                return new OperationResponse<AutomationScriptResponse>()
                {
                    Data = new AutomationScriptResponse() { WorkId = request.WorkId},
                    Status = OperationStatus.IncorrectInput,
                    Errors = new List<string>() { ex.Message }
                };
            }
        }

        private string CombineResultsJson(List<string> results)
        {
            
            var combinedResults = new JArray();

            for (int counter = 0; counter < results.Count; counter++)
            {
                string json = results[counter];
                JToken token;

                try
                {
                    // Valid JSON keeps its structure. Anything else becomes a JSON string, so
                    // ["{\"a\":1}", "done"] becomes [{"a":1}, "done"]. An empty list yields "[]".
                    token = JToken.Parse(json);
                }
                catch { token = JToken.FromObject(json); }

                combinedResults.Add(token);
            }

            return combinedResults.ToString(Formatting.Indented);
        }

        [HttpPost]
        [Route("api/script/cancel")]
        public OperationResponse<bool> CancelAutomationScript(AutomationScriptRequest request)
        {
            // The result only says whether the task queue recognised the id. The response status
            // is Succeeded either way.
            bool workItemExists = _taskQueue.CancelBackgroundWorkItem(request.WorkId);

            return new OperationResponse<bool>()
            {
                Status = OperationStatus.Succeeded,
                Data = workItemExists
            };
        }

        private void ValidateScriptRequest(AutomationScriptRequest request)
        {
            // Null, empty and whitespace-only scripts are all rejected.
            if (String.IsNullOrWhiteSpace(request.Script))
            {
                throw new System.ApplicationException("Script is required.");
            }
        }
    }

}
