/*
 * Declares the operations an automation script can call on Kafka clusters and schema registries:
 * topic creation, deletion and cloning, schema lookup and registration, metadata and statistics,
 * message search and publishing, plus progress reporting and delays. Most operations come in
 * pairs: one names a stored cluster, and a CO variant takes the cluster or schema configuration as
 * JSON text instead. Most also take a validateOnly flag as their first argument. Structured
 * arguments and results pass as JSON strings.
 */
using System;
using System.Threading;
using KafkaMagic.Core.Types.Automation;

namespace KafkaMagic.Core.Types.Interfaces;

public interface IAutomationScriptConnector
{
    /// <summary>
    /// Both members are settable, so whatever uses the connector can attach a progress handler and
    /// a cancellation token after construction.
    /// </summary>
    Action<string> ProcessProgressReport { get; set; }
    CancellationToken CancellationToken { get; set; }
    void Delay(double time);
    void CreateTopic(bool validateOnly, string clusterName, string topicName, int partitions, int replicationFactor, string avroSchema);
    void CreateTopicCO(bool validateOnly, string clusterConfigJson, string topicName, int partitions, int replicationFactor, string avroSchema);
    void DeleteTopic(bool validateOnly, string clusterName, string topicName);
    void DeleteTopicCO(bool validateOnly, string clusterConfigJson, string topicName);
    /// <summary>
    /// The clone overloads differ only in how clusters are given: CO1 takes the target config as
    /// JSON, CO2 the source config as JSON, and CO3 both as JSON; the shortest forms name no source
    /// cluster.
    /// </summary>
    void CreateTopicClone(bool validateOnly, string targetClusterName, string newTopicName, string sourceTopicName, int partitions, int replicationFactor);
    void CreateTopicCloneCO1(bool validateOnly, string targetClusterConfigJson, string newTopicName, string sourceTopicName, int partitions, int replicationFactor);
    void CreateTopicClone(bool validateOnly, string targetClusterName, string newTopicName, string sourceTopicName, string sourceClusterName, int partitions, int replicationFactor);
    void CreateTopicCloneCO1(bool validateOnly, string targetClusterConfigJson, string newTopicName, string sourceTopicName, string sourceClusterName, int partitions, int replicationFactor);
    void CreateTopicCloneCO2(bool validateOnly, string targetClusterName, string newTopicName, string sourceTopicName, string sourceClusterConfigJson, int partitions, int replicationFactor);
    void CreateTopicCloneCO3(bool validateOnly, string targetClusterConfigJson, string newTopicName, string sourceTopicName, string sourceClusterConfigJson, int partitions, int replicationFactor);
    /// <summary>
    /// version is nullable; the schema CO variants take a schema registry config as JSON instead of
    /// a cluster config.
    /// </summary>
    string GetAvroSchema(bool validateOnly, string clusterName, string topicName, int? version);
    string GetAvroSchemaCO(bool validateOnly, string schemaConfigJson, string topicName, int? version);
    string GetClusterConfig(string clusterName);
    void ReportProgress(string messageJson);
    string GetMetadata(string clusterName, string topicName);
    string GetMetadataCO(string clusterConfigJson, string topicName);
    void RegisterAvroSchema(bool validateOnly, string clusterName, string topicName, string schema);
    void RegisterAvroSchemaCO(bool validateOnly, string schemaConfigJson, string topicName, string schema);
    /// <summary>
    /// filter has the FilterFunctionCallback shape, with JSON context in and JSON or null out,
    /// which AutomationFilter wraps as an IMessageFilter.
    /// </summary>
    string Search(bool validateOnly, string clusterName, string topicName, bool useSchema, int maxResults, FilterFunctionCallback filter, DateTime? minTimestamp, DateTime? maxTimestamp, string partsOffsetJson, bool collectResults, bool ascending);
    string SearchCO(bool validateOnly, string clusterConfigJson, string topicName, bool useSchema, int maxResults, FilterFunctionCallback filter, DateTime? minTimestamp, DateTime? maxTimestamp, string partsOffsetJson, bool collectResults, bool ascending);
    void PublishMessage(bool validateOnly, string clusterName, string topicName, string msgCtxJson, bool useSchema, string optionsJson);
    void PublishMessageCO(bool validateOnly, string clusterConfigJson, string topicName, string msgCtxJson, bool useSchema, string optionsJson);
    /// <summary>
    /// Takes an array of message contexts as JSON instead of a single one.
    /// </summary>
    void PublishMessages(bool validateOnly, string clusterName, string topicName, string msgCtxArrJson, bool useSchema, string optionsJson);
    void PublishMessagesCO(bool validateOnly, string clusterConfigJson, string topicName, string msgCtxArrJson, bool useSchema, string optionsJson);
    string GetTopicStats(bool validateOnly, string clusterName, string topicName);
    string GetTopicStatsCO(bool validateOnly, string clusterConfigJson, string topicName);
}
