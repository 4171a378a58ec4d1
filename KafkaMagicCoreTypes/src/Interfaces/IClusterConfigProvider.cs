/*
 * Declares async storage of Kafka cluster configurations, grouped by a store id; configurations
 * can be listed, fetched by id or name, saved with the stored result returned, and deleted with a
 * success flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using KafkaMagic.Core.Types.Config;

namespace KafkaMagic.Core.Types.Interfaces;

public interface IClusterConfigProvider
{
    Task<IEnumerable<KafkaClusterConfigItem>> GetClusterConfigurationItemsAsync(string storeId);
    Task<KafkaClusterConfiguration> GetConfigurationAsync(string storeId, string clusterId);
    Task<KafkaClusterConfiguration> GetConfigurationByNameAsync(string storeId, string clusterName);
    Task<KafkaClusterConfiguration> SaveConfigurationAsync(string storeId, KafkaClusterConfiguration config);
    Task<bool> DeleteConfigurationAsync(string storeId, string clusterId);
}
