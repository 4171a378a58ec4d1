/*
 * Runs a hosted background loop that takes work items of one type from a shared queue and runs
 * them one after another until the application stops. Failures are caught per item and recorded on
 * the item through its Status and Exception properties, so one bad item does not end the loop.
 */
using KafkaMagic.Core.Types;
using KafkaMagic.Core.Types.Automation;
using KafkaMagic.Core.Types.Interfaces;
using Microsoft.ClearScript;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;

namespace KafkaMagic.Core.UiApi.Logic
{
    public class QueuedHostedService<TWorkItem> : BackgroundService where TWorkItem : class, IQueuedWorkItem
    {
        private readonly IBackgroundTaskQueue<TWorkItem> _taskQueue;
        private readonly ILogger _logger;

        public QueuedHostedService(IBackgroundTaskQueue<TWorkItem> taskQueue, ILoggerFactory loggerFactory)
        {
            _taskQueue = taskQueue;
            _logger = loggerFactory.CreateLogger<QueuedHostedService<TWorkItem>>();
        }

        protected override async Task ExecuteAsync(CancellationToken appStoppingToken)
        {
            _logger.LogDebug($"Queued Hosted Service for {typeof(TWorkItem).Name} is starting.");

            while (!appStoppingToken.IsCancellationRequested)
            {
                _logger.LogDebug("Waiting to dequeue a script work item.");
                // Waits until an item is available. The stopping token is passed so the wait can
                // end at shutdown.
                var currentWorkItem = await _taskQueue.DequeueAsync(appStoppingToken);
                _logger.LogDebug($"Retrieved work item {currentWorkItem.WorkId} from the queue.");

                try
                {
                    // Items run strictly in sequence: the next dequeue starts only after this one
                    // finishes.
                    await currentWorkItem.RunWorkAsync(appStoppingToken);
                    _logger.LogDebug($"Success executing work item {currentWorkItem.WorkId}.");
                }
                catch (ValidationException ex)
                {
                    // A validation error is treated as success, with its message kept as a
                    // warning.
                    currentWorkItem.Status = OperationStatus.Success;
                    currentWorkItem.Exception = ex.Message;

                    _logger.LogDebug(ex, $"Warning executing work item {currentWorkItem.WorkId}.");
                }
                catch (ScriptEngineException ex)
                {
                    // Script engine errors get their message cleaned by Utils and are not logged.
                    currentWorkItem.Status = OperationStatus.Failure;
                    currentWorkItem.Exception = Utils.ClearScriptEngineExceptionMessage(ex);
                }
                catch (Exception ex)
                {
                    currentWorkItem.Status = OperationStatus.Failure;
                    // The innermost exception's message is stored, so wrapper exceptions do not
                    // hide the real cause.
                    currentWorkItem.Exception = ex.GetBaseException().Message;
                    _logger.LogDebug(ex, $"Error executing work item {currentWorkItem.WorkId}.");
                }
            }

            _logger.LogDebug($"Queued Hosted Service for {typeof(TWorkItem).Name} is stopping.");
        }
    }
}
