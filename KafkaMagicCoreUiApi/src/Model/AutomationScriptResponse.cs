using System;
using KafkaMagic.Core.Types;

namespace KafkaMagic.Core.UiApi.Model
{
    /// <summary>
    /// Request data for automation script execution
    /// </summary>
    public class AutomationScriptRequest
    {
        /// <summary>
        /// script to be executed
        /// </summary>
        public string Script { get; set; }

        /// <summary>
        /// work identifier
        /// </summary>
        public string WorkId { get; set; }

        /// <summary>
        /// if true - no creation of the task, only validation
        /// </summary>
        public bool ValidateOnly { get; set; }
    }

    /// <summary>
    /// Response returned by automation script controller
    /// </summary>
    public class AutomationScriptResponse
    {
        /// <summary>
        /// unique automation script execution id
        /// </summary>
        public string WorkId { get; set; }

        /// <summary>
        /// script execution creation time
        /// </summary>
        public DateTimeOffset CreatedTime { get; set; }

        /// <summary>
        /// result message
        /// </summary>
        public string Results { get; set; }

        /// <summary>
        /// true if work has finished
        /// </summary>
        public bool WorkCompleted { get; set; }

        /// <summary>
        /// time when work has finished
        /// </summary>
        public DateTimeOffset? CompletedTime { get; set; }

        /// <summary>
        /// query status
        /// </summary>
        public OperationStatus Status { get; set; }

        /// <summary>
        /// if work execution failed - provides exception message
        /// </summary>
        public string ExceptionMessage { get; set; }
    }
}
