/*
 * Wraps a Confluent CachedSchemaRegistryClient and keeps a process-wide cache of these wrappers,
 * keyed by registry URL and basic-auth user info. Callers of GetClient that pass matching configs
 * share one client, and so one schema cache, for up to ten minutes. After that, the next GetClient
 * call drops the stale entry and builds a new client. Nearly every member simply forwards to the
 * inner client. The Schema overload of RegisterSchemaAsync also evicts the shared entry for its
 * config, so the next lookup starts with empty caches. The static dictionary is shared by all
 * instances and threads.
 */
using Confluent.SchemaRegistry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace KafkaMagic.Core.Connector.SchemaClient
{
  public class DoubleCachedSchemaRegistryClient : ISchemaRegistryClient
  {
    /// <summary>
    /// Entries only expire when GetClient looks them up; nothing removes them on a timer.
    /// </summary>
    private static readonly TimeSpan _cacheTime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The key has the form "Url~UserInfo". A null user info is concatenated as an empty string,
    /// giving "Url~".
    /// </summary>
    private static readonly ConcurrentDictionary<string, SchemaRegistryClientInstance> _cachedClients = new ConcurrentDictionary<string, SchemaRegistryClientInstance>();

    private Confluent.SchemaRegistry.ISchemaRegistryClient _internalClient;
    /// <summary>
    /// Kept so RegisterSchemaAsync can rebuild the same cache key and evict this client's entry.
    /// </summary>
    private readonly Confluent.SchemaRegistry.SchemaRegistryConfig _config;

    public DoubleCachedSchemaRegistryClient(Confluent.SchemaRegistry.ISchemaRegistryClient internalClient, Confluent.SchemaRegistry.SchemaRegistryConfig config)
    {
      _internalClient = internalClient;
      _config = config;
    }

    /// <summary>
    /// Returns the cached wrapper for this URL and credentials when it is younger than ten minutes.
    /// Otherwise it creates, caches and returns a new wrapper around a fresh
    /// CachedSchemaRegistryClient.
    /// </summary>
    public static DoubleCachedSchemaRegistryClient GetClient(Confluent.SchemaRegistry.SchemaRegistryConfig config)
    {
      var key = config.Url + "~" + config.BasicAuthUserInfo;
      if (_cachedClients.TryGetValue(key, out var cachedClient))
      {
        // A client created 9 minutes ago is reused. One created 11 minutes ago is removed, and
        // control falls through to build a replacement.
        if (DateTimeOffset.Now - cachedClient.Created < _cacheTime)
          return cachedClient.Client;
        else
          _cachedClients.TryRemove(key, out cachedClient);
      }

      var client = new DoubleCachedSchemaRegistryClient(
        new CachedSchemaRegistryClient(config.AsEnumerable()),
        config);
      // If another thread added the same key first, TryAdd returns false. The dictionary then
      // keeps that thread's client, while this caller still receives its own new one.
      _cachedClients.TryAdd(key, new SchemaRegistryClientInstance(client));
      return client;
    }

    /// <summary>
    /// Removes the shared entry so the next GetClient builds a new client. It does nothing if no
    /// entry exists, and callers already holding the old instance can keep using it.
    /// </summary>
    public static void ClearCachedClient(Confluent.SchemaRegistry.SchemaRegistryConfig config)
    {
      var key = config.Url + "~" + config.BasicAuthUserInfo;
      _cachedClients.TryRemove(key, out var _);
    }

    public int MaxCachedSchemas => _internalClient.MaxCachedSchemas;

    public string ConstructKeySubjectName(string topic, string recordType = null) => _internalClient.ConstructKeySubjectName(topic, recordType);
    public string ConstructValueSubjectName(string topic, string recordType = null) => _internalClient.ConstructValueSubjectName(topic, recordType);

    /// <summary>
    /// Disposes only the wrapped client; any static cache entry pointing at this wrapper stays in
    /// place.
    /// </summary>
    public void Dispose() => _internalClient.Dispose();

    public async Task<List<string>> GetAllSubjectsAsync()
      => await _internalClient.GetAllSubjectsAsync();

    public async Task<RegisteredSchema> GetLatestSchemaAsync(string subject)
      => await _internalClient.GetLatestSchemaAsync(subject);

    public async Task<RegisteredSchema> GetRegisteredSchemaAsync(string subject, int version)
      => await _internalClient.GetRegisteredSchemaAsync(subject, version);

    public async Task<Schema> GetSchemaAsync(int id, string format = null)
      => await _internalClient.GetSchemaAsync(id, format);

    public async Task<string> GetSchemaAsync(string subject, int version)
      => await _internalClient.GetSchemaAsync(subject, version);

    public async Task<int> GetSchemaIdAsync(string subject, string avroSchema, bool normalize = false)
      => await _internalClient.GetSchemaIdAsync(subject, avroSchema, normalize);

    public async Task<int> GetSchemaIdAsync(string subject, Schema schema, bool normalize = false)
      => await _internalClient.GetSchemaIdAsync(subject, schema);

    public async Task<List<int>> GetSubjectVersionsAsync(string subject)
      => await _internalClient.GetSubjectVersionsAsync(subject);

    public async Task<bool> IsCompatibleAsync(string subject, string avroSchema)
      => await _internalClient.IsCompatibleAsync(subject, avroSchema);

    public async Task<bool> IsCompatibleAsync(string subject, Schema schema)
      => await _internalClient.IsCompatibleAsync(subject, schema);

    public async Task<RegisteredSchema> LookupSchemaAsync(string subject, Schema schema, bool ignoreDeletedSchemas, bool normalize = false)
      => await _internalClient.LookupSchemaAsync(subject, schema, ignoreDeletedSchemas);

    public async Task<int> RegisterSchemaAsync(string subject, string avroSchema, bool normalize = false)
      => await _internalClient.RegisterSchemaAsync(subject, avroSchema, normalize);

    /// <summary>
    /// Unlike the string overload, this one evicts the cached entry after a successful
    /// registration. Later GetClient calls then get a client whose caches do not predate the new
    /// schema. If registration throws, nothing is evicted.
    /// </summary>
    public async Task<int> RegisterSchemaAsync(string subject, Schema schema, bool normalize = false)
    {
      var res = await _internalClient.RegisterSchemaAsync(subject, schema);
      ClearCachedClient(_config);
      return res;
    }

    public IEnumerable<KeyValuePair<string, string>> Config => _internalClient.Config;

    public IAuthenticationHeaderValueProvider AuthHeaderProvider => _internalClient.AuthHeaderProvider;

    public System.Net.IWebProxy Proxy => _internalClient.Proxy;

    public void ClearCaches() => _internalClient.ClearCaches();

    public void ClearLatestCaches() => _internalClient.ClearLatestCaches();

    public async Task<Compatibility> GetCompatibilityAsync(string subject = null)
      => await _internalClient.GetCompatibilityAsync(subject);

    public async Task<Compatibility> UpdateCompatibilityAsync(Compatibility compatibility, string subject = null)
      => await _internalClient.UpdateCompatibilityAsync(compatibility, subject);

    public async Task<RegisteredSchema> GetLatestWithMetadataAsync(string subject, IDictionary<string, string> metadata, bool ignoreDeletedSchemas)
      => await _internalClient.GetLatestWithMetadataAsync(subject, metadata, ignoreDeletedSchemas);

    public async Task<RegisteredSchema> GetRegisteredSchemaAsync(string subject, int version, bool ignoreDeletedSchemas)
      => await _internalClient.GetRegisteredSchemaAsync(subject, version, ignoreDeletedSchemas);

    public async Task<Schema> GetSchemaBySubjectAndIdAsync(string subject, int id, string format = null)
      => await _internalClient.GetSchemaBySubjectAndIdAsync(subject, id, format);


    /// <summary>
    /// Pairs a wrapper with its creation time so GetClient can judge its age.
    /// </summary>
    private class SchemaRegistryClientInstance
    {
      public SchemaRegistryClientInstance(DoubleCachedSchemaRegistryClient client)
      {
        Client = client;
        // Set once from local DateTimeOffset.Now, the same clock GetClient compares against.
        Created = DateTimeOffset.Now;
      }

      public DoubleCachedSchemaRegistryClient Client {get;}
      public DateTimeOffset Created {get;}
    }
  }
}
