/*
 * Publishes through TopicPublishController and reads the topic back through the fixture to check
 * what was written. The cases cover plain, multi-message and context payloads, schema-encoded
 * messages, validation-only runs and compression. Publish fills in the fixture's cluster id only
 * when the request has none, so a test can still set another id. Message turns a read result's
 * Message field, which holds a JSON string, back into a token. RegisterAsync registers a schema
 * through SchemaManagementController and returns its id, so tests can attach the same schema to
 * several subjects.
 */
using KafkaMagic.Core.Types.Query;
using KafkaMagic.Core.UiApi.Controllers;
using KafkaMagic.Core.UiApi.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KafkaMagic.Tests;

[Collection("app")]
public class PublishTests
{
    /// <summary>
    /// A record with an int x and a string label, matched field for field by the JSON payloads
    /// below.
    /// </summary>
    private const string AvroSchema = "{\"type\":\"record\",\"name\":\"Point\",\"fields\":[{\"name\":\"x\",\"type\":\"int\"},{\"name\":\"label\",\"type\":\"string\"}]}";
    /// <summary>
    /// A JSON Schema that requires an integer x, so {"x":1} passes and {"y":1} fails.
    /// </summary>
    private const string JsonSchema = "{\"type\":\"object\",\"properties\":{\"x\":{\"type\":\"integer\"}},\"required\":[\"x\"]}";
    private readonly AppFixture _app;
    public PublishTests(AppFixture app) => _app = app;

    private async Task<OperationResponse<bool>> Publish(TopicPublishRequest request)
    {
        // ??= keeps a ClusterId the test set on purpose, such as the "nope" used to reach the
        // unknown-cluster error.
        request.ClusterId ??= _app.ClusterId;
        return await _app.Controller<TopicPublishController>().PublishToTopic(request);
    }

    private static JToken Message(JToken result) => JToken.Parse((string)result["Message"]!);

    private async Task<int> RegisterAsync(string subject, string schema, string type)
        => (await _app.Controller<SchemaManagementController>().RegisterSchema(new() { ClusterId = _app.ClusterId, Subject = subject, Schema = schema, SchemaType = type, Compatibility = "NONE" })).Data;

    [Fact]
    public async Task PlainMessageIsPublished()
    {
        var topic = AppFixture.NewName("plain");
        await _app.CreateTopicAsync(topic);
        var result = await Publish(new TopicPublishRequest { Topic = topic, Data = "{\"hello\":\"world\"}" });
        Assert.True(result.Data);

        // Assert.Single fails if publishing produced anything other than exactly one record.
        var read = Assert.Single(await _app.ReadTopicAsync(topic));
        Assert.Equal("world", (string)Message(read)["hello"]!);
    }

    [Fact]
    public async Task MultiMessageAndContextModes()
    {
        var topic = AppFixture.NewName("ctx");
        await _app.CreateTopicAsync(topic, partitions: 3);
        // MultiMessage writes one record per array element, and PartitionId 2 sends both records
        // to the last of the three partitions.
        await Publish(new TopicPublishRequest { Topic = topic, MultiMessage = true, Data = "[{\"n\":1},{\"n\":2}]", PartitionId = 2 });
        // With UseContext each element is a wrapper whose Key, Headers and Partition set the
        // record's metadata and whose Message is the payload; Partition may be given as a numeric
        // string.
        await Publish(new TopicPublishRequest { Topic = topic, MultiMessage = true, UseContext = true,
            Data = "[{\"Key\":\"k1\",\"Headers\":{\"h\":\"v\"},\"Partition\":\"1\",\"Message\":{\"n\":3}}]" });

        var read = await _app.ReadTopicAsync(topic);
        // Both records without context, n=1 and n=2, landed in partition 2.
        Assert.Equal(new[] { 2, 2 }, read.Where(m => (int)Message(m)["n"]! < 3).Select(m => (int)m["Partition"]!));
        var context = read.Single(m => (int)Message(m)["n"]! == 3);
        Assert.Equal(1, (int)context["Partition"]!);
        Assert.Equal("v", (string)context["Headers"]!["h"]!);
        // The key is read back as bytes, so "k1" comes back as the character codes of 'k' and '1'.
        Assert.Equal(new long[] { 'k', '1' }, context["Key"]!.Select(k => (long)k));

        // MultiMessage with a JSON object instead of an array is rejected before anything is sent.
        var notArray = await Publish(new TopicPublishRequest { Topic = topic, MultiMessage = true, Data = "{\"n\":1}" });
        Assert.Equal("Message is not an array.", notArray.Errors[0]);
        // A context Partition that is not a number is rejected with its own message.
        var badPartition = await Publish(new TopicPublishRequest { Topic = topic, UseContext = true, Data = "{\"Partition\":\"x\",\"Message\":1}" });
        Assert.Equal("Message Partition must be represented by an integer number.", badPartition.Errors[0]);
    }

    [Fact]
    public async Task SchemaEncodedMessagesDecodeBackToTheSameJson()
    {
        var topic = AppFixture.NewName("schema");
        await _app.CreateTopicAsync(topic);
        // avroId belongs to the topic's value subject and is reused by every publish that selects
        // a schema by id.
        var avroId = await RegisterAsync(topic + "-value", AvroSchema, "Avro");
        var subject = AppFixture.NewName("point-");
        await RegisterAsync(subject, AvroSchema, "Avro");
        var jsonId = await RegisterAsync(AppFixture.NewName("json-"), JsonSchema, "Json");
        await RegisterAsync("Point", AvroSchema, "Avro");
        await RegisterAsync(topic + "-Point", AvroSchema, "Avro");

        // by the topic's subject through the Avro serializer, by subject and by id with no strategy
        Assert.True((await Publish(new() { Topic = topic, UseSchema = "Topic", Data = "{\"x\":1,\"label\":\"a\"}" })).Data);
        Assert.True((await Publish(new() { Topic = topic, UseSchema = "SchemaSubject", SchemaSubject = subject, SubjectNameStrategy = 4, Data = "{\"x\":2,\"label\":\"b\"}" })).Data);
        Assert.True((await Publish(new() { Topic = topic, UseSchema = "SchemaId", SchemaId = avroId, SubjectNameStrategy = 4, Data = "{\"x\":3,\"label\":\"c\"}" })).Data);
        Assert.True((await Publish(new() { Topic = topic, UseSchema = "SchemaId", SchemaId = jsonId, SubjectNameStrategy = 4, Data = "{\"x\":4}" })).Data);
        // the record-name strategies look the schema up under "Point" and "<topic>-Point"
        Assert.True((await Publish(new() { Topic = topic, UseSchema = "SchemaId", SchemaId = avroId, SubjectNameStrategy = 1, Data = "{\"x\":5,\"label\":\"d\"}" })).Data);
        Assert.True((await Publish(new() { Topic = topic, UseSchema = "SchemaId", SchemaId = avroId, SubjectNameStrategy = 2, Data = "{\"x\":6,\"label\":\"e\"}" })).Data);

        // With useSchema each record is decoded with the schema it was written with; the topic has
        // one partition, so the payloads must come back in publish order as the same compact JSON.
        var read = await _app.ReadTopicAsync(topic, useSchema: true);
        Assert.Equal(new[] { "{\"x\":1,\"label\":\"a\"}", "{\"x\":2,\"label\":\"b\"}", "{\"x\":3,\"label\":\"c\"}", "{\"x\":4}", "{\"x\":5,\"label\":\"d\"}", "{\"x\":6,\"label\":\"e\"}" },
            read.Select(m => Message(m).ToString(Newtonsoft.Json.Formatting.None)));
        // Only the fourth message used the JSON Schema id, so it alone reports Json.
        Assert.Equal(new[] { "Avro", "Avro", "Avro", "Json", "Avro", "Avro" }, read.Select(m => (string)m["SchemaType"]!));
    }

    [Fact]
    public async Task AvroFixedMapsUnionsAndDateLikeStringsArePublishedAsGiven()
    {
        var topic = AppFixture.NewName("shapes");
        await _app.CreateTopicAsync(topic);
        // The schema combines a fixed of size 2, a map of longs and a union of null, long and
        // double.
        await RegisterAsync(topic + "-value", "{\"type\":\"record\",\"name\":\"Shapes\",\"fields\":[{\"name\":\"f\",\"type\":{\"type\":\"fixed\",\"name\":\"Two\",\"size\":2}}," +
            "{\"name\":\"m\",\"type\":{\"type\":\"map\",\"values\":\"long\"}},{\"name\":\"u\",\"type\":[\"null\",\"long\",\"double\"]}]}", "Avro");
        // The fixed is given as a byte array, 5000000000 is beyond the int range and must stay a
        // long, and 1.5 must pick the double branch of the union.
        var shapes = await Publish(new() { Topic = topic, UseSchema = "Topic", Data = "{\"f\":[1,2],\"m\":{\"big\":5000000000},\"u\":1.5}" });
        // Errors may be null when publishing succeeds, hence the empty-list fallback in the
        // failure text.
        Assert.True(shapes.Data, string.Join(", ", shapes.Errors ?? new()));
        // A string fits no branch of the union, so encoding fails and nothing is written.
        var wrong = await Publish(new() { Topic = topic, UseSchema = "Topic", Data = "{\"f\":[1,2],\"m\":{},\"u\":\"x\"}" });
        Assert.False(wrong.Data);

        var dates = AppFixture.NewName("dates");
        await _app.CreateTopicAsync(dates);
        // A plain string schema paired with a date-shaped value checks that the text is encoded as
        // given and not converted to a date.
        await RegisterAsync(dates + "-value", "\"string\"", "Avro");
        Assert.True((await Publish(new() { Topic = dates, UseSchema = "Topic", Data = "\"2024-01-02T03:04:05Z\"" })).Data);

        // Only the valid Shapes message reached the topic, so the read holds a single record.
        var read = Message(Assert.Single(await _app.ReadTopicAsync(topic, useSchema: true)));
        Assert.Equal(5000000000, (long)read["m"]!["big"]!);
        Assert.Equal(1.5, (double)read["u"]!);
        // The Message field still holds the quoted date text exactly as it was published.
        Assert.Equal("\"2024-01-02T03:04:05Z\"", (string)Assert.Single(await _app.ReadTopicAsync(dates, useSchema: true))["Message"]!);
    }

    [Fact]
    public async Task ValidateOnlyChecksTheSchemaAndPublishesNothing()
    {
        var topic = AppFixture.NewName("valid");
        await _app.CreateTopicAsync(topic);
        var jsonId = await RegisterAsync(AppFixture.NewName("json-"), JsonSchema, "Json");
        var avroId = await RegisterAsync(topic + "-value", AvroSchema, "Avro");

        // ValidateOnly checks the payload against the schema and reports true without writing a
        // record.
        Assert.True((await Publish(new() { Topic = topic, ValidateOnly = true, UseSchema = "SchemaId", SchemaId = jsonId, Data = "{\"x\":1}" })).Data);
        // The JSON Schema check fails on the missing required x, and the Avro check fails on a
        // string where an int is expected; both errors share the "Schema validation failed: "
        // prefix.
        var badJson = await Publish(new() { Topic = topic, ValidateOnly = true, UseSchema = "SchemaId", SchemaId = jsonId, Data = "{\"y\":1}" });
        Assert.StartsWith("Schema validation failed: ", badJson.Errors[0]);
        var badAvro = await Publish(new() { Topic = topic, ValidateOnly = true, UseSchema = "Topic", Data = "{\"x\":\"no\"}" });
        Assert.StartsWith("Schema validation failed: ", badAvro.Errors[0]);
        // The empty read proves that none of the validate-only requests wrote to the topic.
        Assert.Empty(await _app.ReadTopicAsync(topic));

        // Without ValidateOnly the same bad Avro payload fails during encoding; only a non-empty
        // error text is required.
        var notEncodable = await Publish(new() { Topic = topic, UseSchema = "SchemaId", SchemaId = avroId, SubjectNameStrategy = 4, Data = "{\"x\":\"no\"}" });
        Assert.False(notEncodable.Data);
        Assert.NotEmpty(notEncodable.Errors[0]);
        var unknownCluster = await Publish(new() { ClusterId = "nope", Topic = topic, Data = "1" });
        // An unknown cluster is reported in Message rather than in Errors.
        Assert.Equal("Cluster configuration was not found.", unknownCluster.Message);
    }

    [Fact]
    public async Task CompressedMessagesAreReadBack()
    {
        var topic = AppFixture.NewName("zip");
        await _app.CreateTopicAsync(topic);
        // Each compression type is used at level 1, and each payload names its own type so the
        // read-back order can be checked.
        foreach (var type in new[] { CompressionType.Gzip, CompressionType.Zstd })
            Assert.True((await Publish(new() { Topic = topic, Data = $"\"{type}\"", ProducerCompressionType = type, ProducerCompressionLevel = 1 })).Data);
        // Level 99 is expected to be rejected for Gzip, which surfaces as an error text.
        var bad = await Publish(new() { Topic = topic, Data = "1", ProducerCompressionType = CompressionType.Gzip, ProducerCompressionLevel = 99 });
        Assert.NotEmpty(bad.Errors[0]);

        // Both compressed records decode back in publish order, and the rejected one is absent.
        Assert.Equal(new[] { "Gzip", "Zstd" }, (await _app.ReadTopicAsync(topic)).Select(m => (string)Message(m)));
    }
}
