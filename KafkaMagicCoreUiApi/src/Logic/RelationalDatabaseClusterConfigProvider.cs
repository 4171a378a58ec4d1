/*
 * Keeps Kafka cluster configurations in a relational database as serialized JSON rows keyed by
 * store id and cluster id, converting with the configured encryption key on every read and write.
 * Each method opens its own context from the storage settings, queries matching rows and disposes
 * the context on return. Saving inserts or updates by store and cluster id, while lookup by name
 * loads and deserializes every row in the store before filtering in memory.
 */
using KafkaMagic.Core.Common;
using KafkaMagic.Core.Types;
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.UiApi.Model.Storage;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace KafkaMagic.Core.UiApi.Logic;

/// <summary>
/// Relational database implementation of <see cref="IClusterConfigProvider"/>.
/// </summary>
public class RelationalDatabaseClusterConfigProvider : IClusterConfigProvider
{
    /// <summary>
    /// Passed to every new context and supplies the key used to serialize, deserialize or decrypt
    /// ConfigJson.
    /// </summary>
    private readonly ConfigStorageConfiguration _config;

    /// <summary>
    /// Initializes a new instance with the given storage settings.
    /// </summary>
    /// <param name="config">Storage settings, including the configuration encryption key.</param>
    public RelationalDatabaseClusterConfigProvider(ConfigStorageConfiguration config)
    {
        _config = config;
    }

    public async Task<bool> DeleteConfigurationAsync(string storeId, string clusterId)
    {
        using var db = new RelationalStorageConfigContext(_config);
        var existing = await db.ClusterConfigurations
            .Where(c => c.StoreId == storeId && c.ClusterId == clusterId)
            .ToListAsync();

        // With no matching rows nothing is saved and the caller gets false.
        if (!existing.Any())
            return false;

        db.RemoveRange(existing);
        await db.SaveChangesAsync();

        return true;
    }

    public async Task<IEnumerable<KafkaClusterConfigItem>> GetClusterConfigurationItemsAsync(string storeId)
    {
        using var db = new RelationalStorageConfigContext(_config);
        var configs = await db.ClusterConfigurations
            .Where(c => c.StoreId == storeId)
            .ToListAsync();

        return configs.Select(c =>
            {
                var config = c != null ? c.ConfigJson.Decrypt(_config.ConfigEncryptionKey) : null;

                // Only four fields are read from the decrypted JSON instead of deserializing the
                // whole configuration; the registry URL is nested under SchemaRegistry and comes
                // back null when that path is absent.
                var jo = JObject.Parse(config);

                return new KafkaClusterConfigItem
                {
                    ClusterId = (string)jo["ClusterId"],
                    ClusterName = (string)jo["ClusterName"],
                    BootstrapServers = (string)jo["BootstrapServers"],
                    SchemaRegistryUrl = (string)jo.SelectToken("SchemaRegistry.SchemaRegistryUrl")
                };
            })
            .Where(c => c != null)
            .ToList();
    }

    public async Task<KafkaClusterConfiguration> GetConfigurationAsync(string storeId, string clusterId)
    {
        using var db = new RelationalStorageConfigContext(_config);
        // Yields null when no row matches, so callers see null rather than an exception.
        var c = await db.ClusterConfigurations.Where(c => c.StoreId == storeId && c.ClusterId == clusterId).FirstOrDefaultAsync();
        return c != null ? c.ConfigJson.Deserialize<KafkaClusterConfiguration>(_config.ConfigEncryptionKey) : null;
    }

    public async Task<KafkaClusterConfiguration> GetConfigurationByNameAsync(string storeId, string clusterName)
    {
        using var db = new RelationalStorageConfigContext(_config);
        var configs = await db.ClusterConfigurations
            .Where(c => c.StoreId == storeId)
            .ToListAsync();

        // Filtering by name happens only after every row in the store is deserialized, so cost
        // grows with the store; if names repeat, the first match returned by the query wins.
        return configs
            .Select(c => c != null ? c.ConfigJson.Deserialize<KafkaClusterConfiguration>(_config.ConfigEncryptionKey) : null)
            .Where(c => c?.ClusterName == clusterName)
            .FirstOrDefault();
    }

    public async Task<KafkaClusterConfiguration> SaveConfigurationAsync(string storeId, KafkaClusterConfiguration config)
    {
        using var db = new RelationalStorageConfigContext(_config);
        // Serialized before the lookup so the same ConfigJson serves both the insert and the
        // update branch.
        var configStore = new ClusterConfigurationEntity
        {
            StoreId = storeId,
            ClusterId = config.ClusterId,
            ConfigJson = config.Serialize(_config.ConfigEncryptionKey)
        };

        var entity = await db.ClusterConfigurations.Where(c => c.StoreId == storeId && c.ClusterId == config.ClusterId).FirstOrDefaultAsync();
        if (entity == null)
        {
            db.ClusterConfigurations.Add(configStore);
        }
        else
        {
            // The existing row keeps its keys; only its ConfigJson is replaced.
            entity.ConfigJson = configStore.ConfigJson;
            db.ClusterConfigurations.Update(entity);
        }

        await db.SaveChangesAsync();
        // Returns the caller's object as passed, not a copy reloaded from storage.
        return config;
    }
}
