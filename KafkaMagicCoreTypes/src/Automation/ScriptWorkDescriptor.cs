/*
 * Runs one automation script as a queued work item and records its outcome on the item.
 * RunWorkAsync starts two tasks. The script task calls the executor with a token linked to
 * application shutdown and to the item's own cancellation source, then stores status, error
 * message and completion time. The watchdog task waits until the script task cancels a shared
 * timeout source or ScriptTimeout elapses, and cancels the work if it has not completed.
 * CancelWork only has effect once RunWorkAsync has created the cancellation source.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using KafkaMagic.Core.Types.Interfaces;
using Microsoft.ClearScript;
using Newtonsoft.Json;

namespace KafkaMagic.Core.Types.Automation
{
    public class ScriptWorkDescriptor : IQueuedWorkItem
    {
        /// <summary>
        /// Replaced on each run; both CancelWork and the watchdog cancel through it, and while it
        /// is null CancelWork returns false.
        /// </summary>
        private CancellationTokenSource _workCancellationSource;

        /// <summary>
        /// Not serialized to JSON, unlike the other public properties.
        /// </summary>
        [JsonIgnore]
        public IScriptEcecutor ScriptEcecutor { get; set; }
        public string WorkId { get; set; }
        public string WorkScript { get; set; }
        public bool WorkCompleted { get; set; }
        public DateTimeOffset? CompletedTime { get; set; }
        public OperationStatus Status { get; set; }
        public string Exception { get; set; }
        public Thread ThreadToCancel { get; set; }
        public bool ValidateOnly { get; set; }

        /// <summary>
        /// With this default, a script still running after 30 minutes is cancelled by the watchdog.
        /// </summary>
        public TimeSpan ScriptTimeout { get; set; } = TimeSpan.FromMinutes(30);
        public DateTimeOffset CreatedTime { get; set; } = DateTimeOffset.UtcNow;

        public List<string> Results { get; set; } = new();

        /// <summary>
        /// Blank or whitespace-only results are not added.
        /// </summary>
        public void AddResultJson(string result)
        {
            if (!string.IsNullOrWhiteSpace(result))
            {
                Results.Add(result);
            }
        }

        public async Task RunWorkAsync(CancellationToken appStoppingToken)
        {
            _workCancellationSource = new CancellationTokenSource();
            // The script sees one token that fires on application shutdown, user cancellation or
            // timeout. Disposed when the run ends, which unlinks it from the app-stopping token.
            using var combinedWorkCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(appStoppingToken, _workCancellationSource.Token);
            using var timeoutCancellationSource = new CancellationTokenSource();

            var scriptTask = Task.Factory.StartNew(() =>
            {
                try
                {
                    // Stores the worker thread running the script before the executor starts.
                    ThreadToCancel = Thread.CurrentThread;
                    var resultJson = ScriptEcecutor.ExecuteScript(WorkScript, ValidateOnly, combinedWorkCancellationSource.Token);
                    AddResultJson(resultJson);
                    Status = OperationStatus.Success;
                }
                catch (ValidationException validationException)
                {
                    Status = OperationStatus.Warning;
                    Exception = validationException.Message;
                }
                catch (ScriptEngineException se)
                {
                    Status = OperationStatus.Failed;
                    // The message is built from the script engine exception by a helper instead of
                    // taken from Message.
                    Exception = Utils.ClearScriptEngineExceptionMessage(se);
                }
                catch (Exception e)
                {
                    // GetBaseException returns the innermost exception, so a validation failure
                    // wrapped in other exceptions still counts as Warning, not Failed.
                    if (e.GetBaseException() is ValidationException)
                    {
                        Status = OperationStatus.Warning;
                        Exception = e.Message;
                    }
                    else
                    {
                        Status = OperationStatus.Failed;
                        Exception = e.Message;
                    }
                }
                finally
                {
                    // The executor runs one script, so its engine is released when it ends.
                    (ScriptEcecutor as IDisposable)?.Dispose();
                    WorkCompleted = true;
                    CompletedTime = DateTimeOffset.UtcNow;
                    // Ends the watchdog's wait early, so it does not sit out the full timeout
                    // after the script is done.
                    timeoutCancellationSource.Cancel();
                }
            });

            var watchdogTask = Task.Factory.StartNew(() =>
            {
                // Returns when the script task cancels the timeout source or when ScriptTimeout
                // passes, whichever comes first; with the 30-minute default a hung script is
                // cancelled at 30 minutes.
                timeoutCancellationSource.Token.WaitHandle.WaitOne(ScriptTimeout);
                // Cancels only if the script has not flagged completion; the cancellation reaches
                // the script through the linked token.
                if (false == WorkCompleted) _workCancellationSource.Cancel();
            });

            // The watchdog finishes shortly after the script, because the script's finally block
            // cancels its wait.
            await Task.WhenAll(scriptTask, watchdogTask);
        }

        public bool CancelWork(string workId)
        {
            // Returns false for another work id, or before any run has created the source.
            if (workId == WorkId && null != _workCancellationSource)
            {
                _workCancellationSource.Cancel();
                return true;
            }
            return false;
        }
    }
}
