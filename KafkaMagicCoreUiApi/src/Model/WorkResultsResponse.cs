using KafkaMagic.Core.Types;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace KafkaMagic.Core.UiApi.Model
{
    /// <summary>
    /// WorkResultsResponse: return for queries initiated from user interface
    /// </summary>
    public class WorkResultsResponse
    {
        /// <summary>
        /// time when the work description was created
        /// </summary>
        public DateTimeOffset CreatedTime { get; set; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// Opaque value assigned to the queery to track resutls
        /// </summary>
        public string WorkId { get; set; }

        /// <summary>
        /// name of the query
        /// </summary>
        public string WorkName { get; set; }

        /// <summary>
        /// cluster to search as defined by key in configuration
        /// </summary>
        public string ClusterId { get; set; }
        /// <summary>
        /// kafka topic to search
        /// </summary>
        public string Topic { get; set; }

        /// <summary>
        /// optional, used to search from the watermarks reported 
        /// by the Metadata of the kafka topic and partition
        /// </summary>
        public List<PartitionOffsetsRequest> PartitionRequest { get; set; }

        /// <summary>
        /// filter messages greater than or equal timestamp
        /// </summary>
        public DateTimeOffset? StartTimestamp { get; set; }

        /// <summary>
        /// filter messages less than timestamp
        /// </summary>
        public DateTimeOffset? StopTimestamp { get; set; }

        /// <summary>
        /// discovered search boundaries for each partition
        /// </summary>
        public List<SearchBoundaries> Boundaries { get; set; }

        /// <summary>
        /// results are in ascending order
        /// </summary>
        public bool Ascending { get; set; }

        /// <summary>
        /// script used to FilterMessage
        /// </summary>
        public string FilterScript { get; set; }

        /// <summary>
        /// maximum number of results requested
        /// </summary>
        public int MaxResults { get; set; }

        /// <summary>
        /// true if the messages are in avro format and try to deserialize with schema registary
        /// </summary>
        public bool UseSchema { get; set; }

        /// <summary>
        /// good for refresh to see if work if still in process
        /// </summary>
        public bool WorkCompleted { get; set; } = false;

        /// <summary>
        /// timestamp when work completed  status
        /// </summary>
        public DateTimeOffset? CompletedTime { get; set; } = null;

        /// <summary>
        /// status of the operation
        /// </summary>
        public OperationStatus Status { get; set; }

        /// <summary>
        /// if the operation failed, this is the reason why
        /// </summary>
        public string ExceptionMessage { get; set; }

        /// <summary>
        /// scanned results, parttial if Workcompleted is false
        /// </summary>
        public List<MessageContextResult> Results { get; set; }

        /// <summary>
        /// could be partiall results if Workcompleted is false
        /// </summary>
        public List<PartitionProgressPointer> ProgressPointers { get; set; }

        /// <summary>
        /// Maps stored work data to the UI response. Null input gives null output, so callers can
        /// pass a lookup result straight through. ProgressPointers is not copied and stays null.
        /// </summary>
        public static WorkResultsResponse FromWorkResultsData(WorkResultsData work)
        {
            if (work is null)
            {
                return null;
            }
            return new WorkResultsResponse()
            {
                Ascending = work.Ascending,
                Boundaries = work.Boundaries,
                ClusterId = work.ClusterId,
                CompletedTime = work.CompletedTime,
                CreatedTime = work.CreatedTime,
                ExceptionMessage = work.ExceptionMessage,
                Status = work.Status,
                FilterScript = work.FilterScript,
                UseSchema = work.UseSchema,
                MaxResults = work.MaxResults,
                PartitionRequest = work.PartitionRequest,
                StartTimestamp = work.StartTimestamp,
                StopTimestamp = work.StopTimestamp,
                Topic = work.Topic,
                WorkCompleted = work.WorkCompleted,
                WorkId = work.WorkId,
                WorkName = string.IsNullOrWhiteSpace(work.WorkName) ? work.CreatedTime.ToString("o") + " - " + work.Topic : work.WorkName,
                Results = ParseResults(work.Results),
            };
        }

        /// <summary>
        /// Converts each stored message into a UI result. A null list stays null, and an empty list
        /// gives an empty list.
        /// </summary>
        static List<MessageContextResult> ParseResults(List<MessageContext> results)
        {
            if (results == null)
            {
                return null;
            }
            return
                results.Select(r =>
                {
                    // Messages with a non-blank Error become the error subtype, which carries the
                    // Error text. All other messages become the plain result, so the UI can tell
                    // the two apart by type.
                    if (string.IsNullOrWhiteSpace(r.Error))
                    {
                        return new MessageContextResult
                        {
                            Headers = r.Headers,
                            Key = r.Key?.Select(k => (long)k).ToArray(),
                            Message = r.Message,
                            Offset = r.Offset,
                            Partition = r.Partition,
                            Timestamp = r.Timestamp,
                            Topic = r.Topic,
                            SchemaId = r.SchemaId,
                            SchemaType = r.SchemaType
                        };
                    }
                    else
                    {
                        return new MessageContextErrorResult
                        {
                            Headers = r.Headers,
                            Key = r.Key?.Select(k => (long)k).ToArray(),
                            Message = r.Message,
                            Offset = r.Offset,
                            Partition = r.Partition,
                            Timestamp = r.Timestamp,
                            Topic = r.Topic,
                            SchemaId = r.SchemaId,
                            SchemaType = r.SchemaType,
                            Error = r.Error
                        };
                    }
                }).ToList();
        }
    }
}
