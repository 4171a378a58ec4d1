using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace KafkaMagic.Core.UiApi.Model.Storage
{
    /// <summary>
    /// Entity for Entity Framework to store and retrieve cluster configuration
    /// </summary>
    public class ClusterConfigurationEntity
    {
        /// <summary>
        /// Control which KafkaMagic storage group this works under
        /// </summary>
        public string StoreId { get; set; }

        /// <summary>
        /// identifier for this configuration, used by the Topic UI
        /// </summary>
        public string ClusterId { get; set; }

        /// <summary>
        /// cluster configuration in json format
        /// </summary>
        public string ConfigJson { get; set; }
    }
}
