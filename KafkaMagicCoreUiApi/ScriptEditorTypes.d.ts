// Typings for the automation script editor: the script API of AutomationFunction.js. A cluster is a
// saved cluster's name or a cluster configuration object. In a validate-only run nothing changes on
// the cluster: topic creates, clones and deletes and schema registrations are checked against a copy
// kept for the run, so later ones of these see earlier ones, but getMetadata and Topic.getMetadata
// read the cluster as it is, so asking for the metadata of a topic created in the run throws.

type Cluster = string | ClusterConfiguration;

interface ClusterConfiguration {
    ClusterName?: string;
    BootstrapServers: string;
    SchemaRegistry?: SchemaRegistryConfiguration;
    [setting: string]: any;
}

interface SchemaRegistryConfiguration {
    SchemaRegistryUrl: string;
    SchemaRegistryBasicAuthUserInfo?: string;
    [setting: string]: any;
}

interface MessageContext {
    Message: any;
    /** A string is sent as its UTF-8 bytes. */
    Key?: string | number[];
    Headers?: { [name: string]: string };
    Partition?: number;
}

interface PublishingOptions {
    SchemaId?: number;
    SchemaSubject?: string;
    /** "Topic", "Record", "TopicRecord" or "None". */
    SubjectNameStrategy?: string;
    PartitionId?: number;
    /** "None", "Gzip", "Snappy", "Lz4" or "Zstd". */
    CompressionType?: string;
    CompressionLevel?: number;
}

interface SearchOptions {
    UseSchema?: boolean;
    /** Default 100. */
    MaxResults?: number;
    MinTimestamp?: Date | string | number;
    MaxTimestamp?: Date | string | number;
    Partitions?: { PartitionId: number; MinOffset?: number; MaxOffset?: number }[];
    /** Default true. */
    CollectResults?: boolean;
    /** Default true. */
    Ascending?: boolean;
}

interface FoundMessage {
    ts: string;
    topic: string;
    partition: number;
    offset: number;
    schemaId: number | null;
    schemaType: string | null;
    key: number[] | null;
    headers: { [name: string]: string } | null;
    payload: any;
}

interface PartitionStats {
    partition: number;
    startTimestamp: string | null;
    startOffset: number | null;
    endTimestamp: string | null;
    endOffset: number | null;
}

interface SearchContext {
    Timestamp: string;
    Topic: string;
    Partition: number;
    Offset: number;
    SchemaId: number | null;
    SchemaType: string | null;
    Key: number[] | null;
    Headers: { [name: string]: string } | null;
    Message: any;
}

declare class Topic {
    constructor(cluster: Cluster, topicName: string);
    cluster: Cluster;
    name: string;
    /** Needs KMAGIC_ALLOW_TOPIC_DELETE=true. */
    delete(): void;
    /** The filter returns true to keep a message, false or null to drop it, or a changed context. */
    search(filter?: (context: SearchContext) => boolean | SearchContext | null, options?: SearchOptions): FoundMessage[];
    getStats(): PartitionStats[];
    getMetadata(): any;
    publishMessage(context: MessageContext, useSchema?: boolean, options?: PublishingOptions): void;
    publishMessages(contexts: MessageContext[], useSchema?: boolean, options?: PublishingOptions): void;
}

declare function createTopic(cluster: Cluster, topicName: string, partitions?: number, replicationFactor?: number, avroSchema?: string | object): Topic;
/** Without a source cluster the source topic is read from the target cluster; partitions 0 copies the source's count. */
declare function createTopicClone(targetCluster: Cluster, newTopicName: string, sourceTopicName: string, sourceCluster?: Cluster | null, partitions?: number, replicationFactor?: number): Topic;
/** Without a topic name, the whole cluster's metadata. */
declare function getMetadata(cluster: Cluster, topicName?: string): any;
/** Secrets come back as "*****". */
declare function getClusterConfig(clusterName: string): ClusterConfiguration;
declare function getSchema(cluster: Cluster | SchemaRegistryConfiguration, subject: string, version?: number): string | null;
declare function getSchemaById(cluster: Cluster | SchemaRegistryConfiguration, schemaId: number): string | null;
/** The schema of the topic's "<topic>-value" subject. */
declare function getAvroSchema(cluster: Cluster | SchemaRegistryConfiguration, topicName: string, version?: number): string | null;
/** schemaType "Avro" (default) or "Json"; by a saved cluster's name returns the schema id (0 in a validate-only run). */
declare function registerSchema(cluster: string, subject: string, schema: string | object, schemaType?: string, compatibility?: string): number;
/** With a configuration object nothing is returned. */
declare function registerSchema(cluster: ClusterConfiguration | SchemaRegistryConfiguration, subject: string, schema: string | object, schemaType?: string, compatibility?: string): void;
declare function registerAvroSchema(cluster: Cluster | SchemaRegistryConfiguration, topicName: string, schema: string | object): void;
/** Deletes the subject permanently; returns the deleted versions. */
declare function deleteSchema(cluster: Cluster | SchemaRegistryConfiguration, subject: string): number[] | null;
/** Deletes one version, the latest when none is given. */
declare function deleteSchemaVersion(cluster: Cluster | SchemaRegistryConfiguration, subject: string, version?: number): number[] | null;
declare function publishMessage(cluster: Cluster, topicName: string, context: MessageContext, useSchema?: boolean, options?: PublishingOptions): void;
declare function publishMessages(cluster: Cluster, topicName: string, contexts: MessageContext[], useSchema?: boolean, options?: PublishingOptions): void;
/** Adds a progress report to the script's results. */
declare function reportProgress(data: any): void;
declare function delay(milliseconds: number): void;
