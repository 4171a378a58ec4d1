using System;
using System.Collections.Generic;

namespace KafkaMagic.Core.UiApi.Model.Storage
{
    /// <summary>
    /// information regarding a search query
    /// </summary>
    public class WorkItemEntity
    {
        /// <summary>
        /// Control which KafkaMagic storage group this works under
        /// </summary>
        public string StoreId { get; set; }

        /// <summary>
        /// cluster configuration key
        /// </summary>
        public string ClusterId { get; set; }

        /// <summary>
        /// kafka topic
        /// </summary>
        public string Topic { get; set; }

        /// <summary>
        /// unique identifier
        /// </summary>
        public string WorkId { get; set; }
        
        /// <summary>
        /// SearchWork in json format
        /// </summary>
        public string WorkDescriptorJson { get; set; }
        
        /// <summary>
        /// workItem object is good for refresh to see if work if still in process
        /// </summary>
        public bool WorkCompleted { get; set; } = false;

        /// <summary>
        /// timestamp when work completed  status
        /// </summary>
        public DateTime? CompletedTime { get; set; } = null;

        /// <summary>
        /// stored results of the query
        /// </summary>
        public List<TopicQueryResultEntity> Results { get; set; }

        /// <summary>
        /// time when the work item was created
        /// </summary>
        public DateTime CreatedTime { get; set; }
    }
 }
