/*
 * Covers topic creation and deletion: writes go straight to ClusterManagementController methods,
 * and results are observed through the HTTP metadata endpoint. Create calls CreateTopic with one
 * partition and replication 1 by default, which the single test broker can satisfy. TopicMetadata
 * finds a topic by name in the metadata list and returns null when it is absent. Names come from
 * AppFixture.NewName, so tests sharing the fixture's broker never collide.
 */
using KafkaMagic.Core.Types;
using KafkaMagic.Core.UiApi.Controllers;
using KafkaMagic.Core.UiApi.Model;
using Xunit;

namespace KafkaMagic.Tests;

[Collection("app")]
public class ClusterManagementTests
{
    /// <summary>
    /// A minimal Avro record with one int field, used both to register a schema during creation and
    /// to test reuse of a subject.
    /// </summary>
    private const string AvroSchema = "{\"type\":\"record\",\"name\":\"Order\",\"fields\":[{\"name\":\"id\",\"type\":\"int\"}]}";
    private readonly AppFixture _app;
    public ClusterManagementTests(AppFixture app) => _app = app;

    /// <summary>
    /// Replication defaults to 1 because a replication factor of 3 is expected to fail on this
    /// cluster, as a later test asserts.
    /// </summary>
    private Task<OperationResponse<bool>> Create(string topic, int partitions = 1, short replication = 1, bool validateOnly = false)
        => _app.Controller<ClusterManagementController>().CreateTopic(new TopicManageRequest { ClusterId = _app.ClusterId, Topic = topic, NumPartitions = partitions, ReplicationFactor = replication, ValidateOnly = validateOnly });

    private async Task<Newtonsoft.Json.Linq.JToken?> TopicMetadata(string topic)
    {
        var metadata = await _app.PostAsync("/api/cluster/metadata", new { ClusterId = _app.ClusterId });
        // FirstOrDefault yields null for a topic not in the list, which is how tests show a topic
        // was never created or was removed.
        return metadata["data"]!["topics"]!.FirstOrDefault(t => (string)t["topic"]! == topic);
    }

    [Fact]
    public async Task CreatedTopicIsListedByMetadata()
    {
        var topic = AppFixture.NewName("orders");
        Assert.True((await Create(topic, partitions: 3)).Data);

        var metadata = await _app.PostAsync("/api/cluster/metadata", new { ClusterId = _app.ClusterId });
        // The broker port in the metadata must match the fixture broker, which ties the response
        // to the cluster actually in use.
        Assert.Equal(_app.Broker.Port, (int)metadata["data"]!["brokers"]![0]!["port"]!);
        var listed = await TopicMetadata(topic);
        Assert.Equal(3, listed!["partitions"]!.Count());
        // A topic created without a schema is not flagged as Avro.
        Assert.False((bool)listed["isAvro"]!);

        // An unknown cluster id is reported through errors with the same not-found text that the
        // configuration tests use.
        var unknown = await _app.PostAsync("/api/cluster/metadata", new { ClusterId = "nope" });
        Assert.Equal("Cluster not found in the configuration store.", (string)unknown["errors"]![0]!);
    }

    [Fact]
    public async Task CreateWithNewSchemaRegistersItAndMarksTheTopic()
    {
        var topic = AppFixture.NewName("avro");
        // RegisterNewSchema makes creation also register Schema under Subject with the given
        // compatibility, so the topic should be flagged Avro and the subject should report FULL.
        var result = await _app.Controller<ClusterManagementController>().CreateTopic(new TopicManageRequest
        {
            ClusterId = _app.ClusterId, Topic = topic, NumPartitions = 1, ReplicationFactor = 1,
            RegisterNewSchema = true, Subject = topic + "-value", Schema = AvroSchema, SchemaType = "Avro", Compatibility = "FULL"
        });
        Assert.Equal(OperationStatus.Success, result.Status);
        Assert.True((bool)(await TopicMetadata(topic))!["isAvro"]!);

        var data = await _app.PostAsync("/api/cluster/schema/data", new { ClusterId = _app.ClusterId, Subject = topic + "-value" });
        Assert.Equal("FULL", (string)data["data"]!["compatibility"]!);
    }

    [Fact]
    public async Task CreateErrorsComeFromTheClusterAndValidateOnlyCreatesNothing()
    {
        var topic = AppFixture.NewName("dry");
        // ValidateOnly still reports true in Data, but no topic exists afterwards.
        Assert.True((await Create(topic, validateOnly: true)).Data);
        Assert.Null(await TopicMetadata(topic));

        // The error texts come from the cluster and are matched by fragment: a second create of
        // the same name, a name containing a space, and a replication factor of 3.
        await Create(topic);
        Assert.Contains("already exists", (await Create(topic)).Errors[0]);
        Assert.Contains("illegal", (await Create("bad name")).Errors[0]);
        Assert.Contains("Replication factor", (await Create(AppFixture.NewName("r"), replication: 3)).Errors[0]);
    }

    [Fact]
    public async Task NewSchemaIsValidatedStageByStage()
    {
        async Task<List<string>> Errors(string schema, string subject, string type = "Avro") =>
            (await _app.Controller<ClusterManagementController>().CreateTopic(new TopicManageRequest
            {
                ClusterId = _app.ClusterId, Topic = AppFixture.NewName("v"), NumPartitions = 1, ReplicationFactor = 1,
                RegisterNewSchema = true, Subject = subject, Schema = schema, SchemaType = type, Compatibility = "NONE"
            })).Errors;

        // With both fields empty, both errors come back together in schema-then-subject order, so
        // this stage does not stop at the first missing field.
        Assert.Equal(new[] { "Schema is required", "Subject is required" }, await Errors("", ""));
        // Malformed JSON is rejected before Avro parsing; a record with no fields list is valid
        // JSON but fails as Avro.
        Assert.StartsWith("Schema is not a valid Json.", (await Errors("{oops", "s"))[0]);
        Assert.StartsWith("Can't parse Avro schema.", (await Errors("{\"type\":\"record\",\"name\":\"X\"}", "s"))[0]);

        var taken = AppFixture.NewName("taken");
        // A successful create with a new schema leaves Errors null rather than empty, and a second
        // topic using the same subject then fails because the subject is taken.
        Assert.Null(await Errors(AvroSchema, taken));
        Assert.Equal($"Schema with subject '{taken}' already exists.", (await Errors(AvroSchema, taken))[0]);
    }

    [Fact]
    public async Task DeleteFollowsTheAllowTopicDeleteSwitch()
    {
        var topic = AppFixture.NewName("del");
        await Create(topic);
        var request = new TopicManageRequest { ClusterId = _app.ClusterId, Topic = topic };

        // Without ALLOW_TOPIC_DELETE the delete is refused with this message, and the topic is
        // still listed.
        var refused = await _app.Controller<ClusterManagementController>().DeleteTopic(request);
        Assert.Equal("Topic deletion is disabled in app configuration.", refused.Errors[0]);
        Assert.NotNull(await TopicMetadata(topic));

        // A controller built with the setting turned on performs the delete; the same request
        // object is reused.
        var deleted = await _app.Controller<ClusterManagementController>(AppFixture.Settings("ALLOW_TOPIC_DELETE", "true")).DeleteTopic(request);
        Assert.True(deleted.Data);
        Assert.Null(await TopicMetadata(topic));
    }
}
