namespace KafkaMagic.Core.UiApi.Model
{
    /// <summary>
    /// request object for specifying a work item to delete
    /// </summary>
    public class WorkItemRequest
    {
        /// <summary>
        /// work identifier
        /// </summary>
        public string WorkId { get; set; }
        /// <summary>
        /// work cluster configuration key
        /// </summary>
        public string ClusterId { get; set; }
        /// <summary>
        /// work topic
        /// </summary>
        public string Topic { get; set; }
    }
}
