/*
 * Carries a cluster identifier together with its Kafka cluster configuration as the body of a
 * cluster configuration POST request.
 */
using KafkaMagic.Core.Types.Config;
using System.ComponentModel.DataAnnotations;

namespace KafkaMagic.Core.UiApi.Model
{
    /// <summary>
    /// Cluster configuration POST request
    /// </summary>
    public class ClusterConfigRequest
    {
        public string ClusterId { get; set; }
        public KafkaClusterConfiguration Configuration { get; set; }
    }

}
