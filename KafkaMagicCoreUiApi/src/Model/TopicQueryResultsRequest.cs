namespace KafkaMagic.Core.UiApi.Model
{
    /// <summary>
    /// request object for fetching the results of a query
    /// </summary>
    public class TopicQueryResultsRequest
    {
        /// <summary>
        /// work identifier of the query
        /// </summary>
        public string WorkId { get; set; }
        
        /// <summary>
        /// start fetching results from this index
        /// </summary>
        public int StartIndex { get; set; }
    }
}
