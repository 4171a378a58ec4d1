using KafkaMagic.Core.Types.Query;
using System.Collections.Generic;

namespace KafkaMagic.Core.UiApi.Model.Storage
{
    /// <summary>
    /// Contains the work and result for internal use
    /// </summary>
    public class WorkItemStorage
    {
        /// <summary>
        /// Control which KafkaMagic storage group this works under
        /// </summary>
        public string StoreId { get; set; }

        /// <summary>
        /// description of work to do
        /// </summary>
        public QueryWorkDescriptor Work { get; set; }

        /// <summary>
        /// List of results
        /// </summary>
        public List<MessageContext> Results { get; set; }
    }
}
