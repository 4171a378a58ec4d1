using System.ComponentModel.DataAnnotations.Schema;

namespace KafkaMagic.Core.UiApi.Model.Storage
{
    /// <summary>
    /// Extracted message from the query
    /// </summary>
    public class TopicQueryResultEntity
    {
        /// <summary>
        /// result identifier
        /// </summary>
        public long ResultId { get; set; }

        /// <summary>
        /// Control which KafkaMagic storage group this works under
        /// </summary>
        public string StoreId { get; set; }

        /// <summary>
        /// Kafka results in json format
        /// </summary>
        public string ResultJson { get; set; }

        /// <summary>
        /// query identifier
        /// </summary>
        [ForeignKey("WorkId")]
        public string WorkId { get; set; }

        /// <summary>
        /// more information on the query itself
        /// </summary>
        public WorkItemEntity WorkItem { get; set; }
    }
}
