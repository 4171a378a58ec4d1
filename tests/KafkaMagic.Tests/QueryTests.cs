/*
 * Exercises the topic query workflow: starting background work over a topic, polling its info and
 * results, paging, cancelling and deleting it, and the moving variant that copies matched messages
 * to a target topic. SeedAsync builds the shared data set, and most tests go through QueryAsync or
 * RunMoveAsync, which hand back the finished results object for a work id. Each result carries its
 * message as a JSON string, which Numbers parses to pull out n. Cluster configurations and work
 * items belong to the calling user, which one test checks by running controllers as a named user.
 */
using KafkaMagic.Core.Connector;
using KafkaMagic.Core.Types;
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types.Query;
using KafkaMagic.Core.UiApi.Controllers;
using KafkaMagic.Core.UiApi.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KafkaMagic.Tests;

[Collection("app")]
public class QueryTests
{
    private readonly AppFixture _app;
    public QueryTests(AppFixture app) => _app = app;

    /// <summary>
    /// Two partitions: n=1..4 before the returned time, n=5..6 after it.
    /// </summary>
    private async Task<(string Topic, DateTimeOffset Between)> SeedAsync()
    {
        // Each message goes to partition n % 2, so partition 0 receives 2, 4 and 6 and partition 1
        // receives 1, 3 and 5, each at offsets 0 to 2.
        var topic = AppFixture.NewName("query");
        await _app.CreateTopicAsync(topic, partitions: 2);
        async Task PublishAsync(params int[] ns) => await _app.Controller<TopicPublishController>().PublishToTopic(new TopicPublishRequest
        {
            ClusterId = _app.ClusterId, Topic = topic, MultiMessage = true, UseContext = true,
            Data = new JArray(ns.Select(n => new JObject { ["Partition"] = n % 2, ["Message"] = new JObject { ["n"] = n } })).ToString()
        });
        await PublishAsync(1, 2, 3, 4);
        // The 1.1 second gaps on both sides of the captured time keep it clear of both batches
        // despite coarse timestamp resolution.
        await Task.Delay(1100);
        var between = DateTimeOffset.UtcNow;
        await Task.Delay(1100);
        await PublishAsync(5, 6);
        return (topic, between);
    }

    /// <summary>
    /// Numbers keeps the order of the results, so callers sort it when results from two partitions
    /// may interleave.
    /// </summary>
    private static int[] Numbers(JObject results) => results["results"]!.Select(m => (int)JToken.Parse((string)m["Message"]!)["n"]!).ToArray();

    [Fact]
    public async Task BoundariesFollowTheStartTimestamp()
    {
        var (topic, between) = await SeedAsync();
        var all = await _app.PostAsync("/api/topic/boundaries", new { ClusterId = _app.ClusterId, Topic = topic });
        var partition0 = all["data"]!.Single(b => (int)b["partitionId"]! == 0);
        // Partition 0 holds offsets 0 to 2, and both bounds are inclusive; its last record, n=6,
        // was written after between.
        Assert.Equal(0, (long)partition0["lowIncl"]!);
        Assert.Equal(2, (long)partition0["highIncl"]!);
        Assert.True((DateTimeOffset)partition0["highInclTimestamp"]! > between);

        // From between on, only offset 2 in each partition qualifies (n=6 in partition 0, n=5 in
        // partition 1), so lowIncl is 2 for both.
        var later = await _app.PostAsync("/api/topic/boundaries", new { ClusterId = _app.ClusterId, Topic = topic, StartTimestamp = between });
        Assert.Equal(new long[] { 2, 2 }, later["data"]!.OrderBy(b => (int)b["partitionId"]!).Select(b => (long)b["lowIncl"]!));
    }

    [Fact]
    public async Task QueryFindsFiltersOrdersAndPagesMessages()
    {
        var (topic, between) = await SeedAsync();
        var all = await _app.QueryAsync(new { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 100 });
        // Results from two partitions come in no fixed order, so they are sorted before comparing.
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, Numbers(all).OrderBy(n => n));
        Assert.Equal(OperationStatus.Success, (OperationStatus)(int)all["status"]!);
        // progressPointers carry a found count per partition, and 3 + 3 gives 6.
        Assert.Equal(6, all["progressPointers"]!.Sum(p => (long)p["found"]!));
        // Paging from index 4 of the six stored results returns the last two.
        var page = await _app.PostAsync("/api/topic/queryresults", new { WorkId = (string)all["workId"]!, StartIndex = 4 });
        Assert.Equal(2, page["data"]!["results"]!.Count());

        // The script sees each decoded message as Context.Message and keeps those for which it
        // returns true.
        var filtered = await _app.QueryAsync(new { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 100, FilterScript = "return Context.Message.n % 2 == 0;" });
        Assert.Equal(new[] { 2, 4, 6 }, Numbers(filtered).OrderBy(n => n));

        // Returning the changed Context replaces the stored message; limited to partition 1 and
        // MaxResults 1, only its first record, n=1, comes back as 10.
        var reshaped = await _app.QueryAsync(new { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 1, Partitions = new[] { new { PartitionId = 1 } },
            FilterScript = "Context.Message = { n: Context.Message.n * 10 }; return Context;" });
        Assert.Equal(new[] { 10 }, Numbers(reshaped));

        // Offsets from 1 up to but not including 2 select only offset 1 of partition 0, which
        // holds n=4.
        var offsets = await _app.QueryAsync(new { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 100, Partitions = new[] { new { PartitionId = 0, OffsetLow = 1, OffsetHighExcl = 2 } } });
        Assert.Equal(new[] { 4 }, Numbers(offsets));

        // Descending reads partition 0 from its end, and MaxResults 2 stops after n=6 and n=4.
        var descending = await _app.QueryAsync(new { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 2, Descending = true, Partitions = new[] { new { PartitionId = 0 } } });
        Assert.Equal(new[] { 6, 4 }, Numbers(descending));

        // StartTimestamp keeps the later batch and StopTimestamp the earlier one, matching the
        // time SeedAsync returned.
        var window = await _app.QueryAsync(new { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 100, StartTimestamp = between });
        Assert.Equal(new[] { 5, 6 }, Numbers(window).OrderBy(n => n));
        var before = await _app.QueryAsync(new { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 100, StopTimestamp = between });
        Assert.Equal(new[] { 1, 2, 3, 4 }, Numbers(before).OrderBy(n => n));

    }

    [Fact]
    public async Task SchemaEncodedMessagesAreDecoded()
    {
        var topic = AppFixture.NewName("decode");
        await _app.CreateTopicAsync(topic);
        // Registering under <topic>-value lets the publish with UseSchema "Topic" encode with this
        // schema, and the id is kept to compare with the decoded result.
        var id = (await _app.Controller<SchemaManagementController>().RegisterSchema(new() { ClusterId = _app.ClusterId, Subject = topic + "-value", SchemaType = "Avro", Compatibility = "NONE",
            Schema = "{\"type\":\"record\",\"name\":\"V\",\"fields\":[{\"name\":\"v\",\"type\":\"long\"}]}" })).Data;
        await _app.Controller<TopicPublishController>().PublishToTopic(new() { ClusterId = _app.ClusterId, Topic = topic, UseSchema = "Topic", Data = "{\"v\":42}" });

        // With UseSchema the message is decoded before filtering, so the script can test its field
        // v.
        var decoded = await _app.QueryAsync(new { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 10, UseSchema = true, FilterScript = "return Context.Message.v == 42;" });
        var message = Assert.Single(decoded["results"]!);
        Assert.Equal(id, (int)message["SchemaId"]!);
        Assert.Equal(42, (int)JToken.Parse((string)message["Message"]!)["v"]!);
    }

    [Fact]
    public async Task BadFiltersAndRequestsEndWithTheirErrors()
    {
        var (topic, _) = await SeedAsync();
        // A script syntax error and a script returning a number both end the work with an
        // exceptionMessage instead of failing the start.
        var syntax = await _app.QueryAsync(new { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 10, FilterScript = "return (;" });
        Assert.StartsWith("MessageFilter: invalid JavaScript.", (string)syntax["exceptionMessage"]!);
        var number = await _app.QueryAsync(new { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 10, FilterScript = "return 5;" });
        Assert.Contains("Invalid query", (string)number["exceptionMessage"]!);

        // A cluster saved without a registry URL rejects UseSchema when the query starts, reported
        // in message.
        var noRegistry = (string)(await _app.PostAsync("/api/clusterconfig/save", new { Configuration = new { ClusterName = "bare", BootstrapServers = _app.Broker.BootstrapServers } }))["data"]!["clusterId"]!;
        var useSchema = await _app.PostAsync("/api/topic/querystart", new { ClusterId = noRegistry, Topic = topic, UseSchema = true });
        Assert.Equal("Avro serialization requires Schema Registry Url.", (string)useSchema["message"]!);

        // An unreachable broker fails the start itself, and the 1000 ms socket timeout keeps that
        // attempt short.
        var unreachable = (string)(await _app.PostAsync("/api/clusterconfig/save", new { Configuration = new { ClusterName = "down", BootstrapServers = "127.0.0.1:1", SocketTimeoutMs = 1000 } }))["data"]!["clusterId"]!;
        var down = await _app.PostAsync("/api/topic/querystart", new { ClusterId = unreachable, Topic = topic });
        Assert.StartsWith("Error connecting to Kafka cluster. ", (string)down["message"]!);

        // Omitting Topic fails model validation, whose errors are keyed by field name.
        var noTopic = await _app.PostAsync("/api/topic/querystart", new { ClusterId = _app.ClusterId });
        Assert.Equal("The Topic field is required.", (string)noTopic["errors"]!["Topic"]![0]!);
    }

    [Fact]
    public async Task CancelStopsAQueryAndDeleteDropsItsResults()
    {
        var (topic, _) = await SeedAsync();
        // A filter that waits makes the query run long enough to be cancelled.
        var started = await _app.PostAsync("/api/topic/querystart", new { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 100,
            FilterScript = "var end = Date.now() + 1000; while (Date.now() < end) {} return true;" });
        var workId = (string)started["data"]!["workId"]!;
        await Task.Delay(500);
        // Cancel reports true because the work is still running at this point.
        Assert.True((bool)(await _app.PostAsync("/api/topic/querycancel", new { WorkId = workId }))["data"]!);

        JObject info;
        // Cancellation ends the work asynchronously, so queryinfo is polled until workCompleted
        // turns true.
        do { await Task.Delay(100); info = await _app.PostAsync("/api/topic/queryinfo", new { WorkId = workId }); }
        while (!(bool)info["data"]!["workCompleted"]!);
        var results = await _app.PostAsync("/api/topic/queryresults", new { WorkId = workId });
        // Fewer than six results proves the query stopped early.
        Assert.True(results["data"]!["results"]!.Count() < 6);

        // Delete returns true once, then false for a work id that is already gone.
        Assert.True((bool)(await _app.PostAsync("/api/topic/querydelete", new { WorkId = workId }))["data"]!);
        Assert.False((bool)(await _app.PostAsync("/api/topic/querydelete", new { WorkId = workId }))["data"]!);
    }

    [Fact]
    public async Task ClustersAndResultsAreKeptPerUser()
    {
        var topic = AppFixture.NewName("mine");
        await _app.CreateTopicAsync(topic);
        // AsUser makes the controller act as "alice", so the saved cluster belongs to her.
        var saved = await AppFixture.AsUser(_app.Controller<ClusterConfigurationController>(), "alice").SaveClusterConfiguration(new() { Configuration = new() { ClusterName = "alice's", BootstrapServers = _app.Broker.BootstrapServers } });
        var clusterId = saved.Data.ClusterId;
        var published = await AppFixture.AsUser(_app.Controller<TopicPublishController>(), "alice").PublishToTopic(new() { ClusterId = clusterId, Topic = topic, Data = "{\"n\":1}" });
        Assert.True(published.Data, published.Message);
        // The fixture's default user cannot see alice's cluster and gets the not-found message.
        var notHers = await _app.Controller<TopicPublishController>().PublishToTopic(new() { ClusterId = clusterId, Topic = topic, Data = "1" });
        Assert.Equal("Cluster configuration was not found.", notHers.Message);

        // default passes an empty CancellationToken, and the work id that comes back belongs to
        // alice.
        var started = await AppFixture.AsUser(_app.Controller<TopicQueryController>(), "alice").StartTopicQuery(new() { ClusterId = clusterId, Topic = topic, MaxResults = 10 }, default);
        Assert.True(started.Status == OperationStatus.Success, started.Message);
        var request = new TopicQueryResultsRequest { WorkId = started.Data.WorkId };
        WorkResultsResponse results;
        // Results are polled as alice until WorkCompleted is set; only her one published message
        // is found.
        do { await Task.Delay(100); results = (await AppFixture.AsUser(_app.Controller<TopicQueryController>(), "alice").GetTopicQueryResults(request)).Data; }
        while (!results.WorkCompleted);
        Assert.Single(results.Results);
        // Another user asking about alice's work id gets null data, not her work.
        Assert.Null((await _app.Controller<TopicQueryController>().GetTopicQueryInfo(request)).Data);
    }

    [Fact]
    public async Task ResultsStoreKeepsOnlyTheNewestWorkItems()
    {
        var (topic, _) = await SeedAsync();
        // After the loop's first five starts, the sixth start finds first plus five newer
        // completed items, six in all, and pruning to five drops first.
        var first = (string)(await _app.QueryAsync(new { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 1 }))["workId"]!;
        // Each start first clears all but the newest five completed items.
        for (int i = 0; i < 6; i++)
            await _app.QueryAsync(new { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 1 });
        var gone = await _app.PostAsync("/api/topic/queryinfo", new { WorkId = first });
        // A pruned work id answers with JSON null data.
        Assert.Equal(JTokenType.Null, gone["data"]!.Type);
    }

    [Fact]
    public async Task MovingCopiesFoundMessagesToTheTargetTopic()
    {
        var (topic, _) = await SeedAsync();
        var target = AppFixture.NewName("target");
        // Move keeps messages with n > 4, which are 5 and 6, and sets Gzip compression on the
        // request.
        MovingRequest Move(string targetTopic, bool testOnly = false) => new()
        {
            ClusterId = _app.ClusterId, Topic = topic, MaxResults = 100, FilterScript = "return Context.Message.n > 4;",
            TargetClusterId = _app.ClusterId, TargetTopic = targetTopic, TestOnly = testOnly, CompressionType = CompressionType.Gzip
        };

        // Even a TestOnly run checks that the target topic exists, ending the work with this
        // exceptionMessage.
        var missing = await RunMoveAsync(Move(target, testOnly: true));
        Assert.Equal($"Topic '{target}' not found in target cluster.", (string)missing["exceptionMessage"]!);

        await _app.CreateTopicAsync(target);
        // TestOnly still finds both matches but writes nothing to the target.
        var tested = await RunMoveAsync(Move(target, testOnly: true));
        Assert.Equal(2, tested["results"]!.Count());
        Assert.Empty(await _app.ReadTopicAsync(target));

        await RunMoveAsync(Move(target));
        Assert.Equal(new[] { 5, 6 }, (await _app.ReadTopicAsync(target)).Select(m => (int)JToken.Parse((string)m["Message"]!)["n"]!).OrderBy(n => n));

        // An unknown TargetClusterId fails at start, reported in message.
        var noTarget = await _app.Controller<TopicQueryController>().StartMoving(new MovingRequest { ClusterId = _app.ClusterId, Topic = topic, TargetClusterId = "nope", TargetTopic = target }, default);
        Assert.Equal("Target Cluster configuration was not found.", noTarget.Message);
    }

    [Fact]
    public async Task MovingReencodesWithTheTargetSchema()
    {
        var (topic, _) = await SeedAsync();
        var target = AppFixture.NewName("encoded");
        await _app.CreateTopicAsync(target);
        var id = (await _app.Controller<SchemaManagementController>().RegisterSchema(new() { ClusterId = _app.ClusterId, Subject = target + "-value", SchemaType = "Avro", Compatibility = "NONE",
            Schema = "{\"type\":\"record\",\"name\":\"N\",\"fields\":[{\"name\":\"n\",\"type\":\"int\"}]}" })).Data;

        // The first move names the schema by id, and the second resolves it by subject with
        // CopyExactBytes also set.
        await RunMoveAsync(new MovingRequest { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 100, TargetClusterId = _app.ClusterId, TargetTopic = target,
            UseTargetSchema = TargetSchemaType.Id, TargetId = id, SubjectNameStrategy = 4 });

        await RunMoveAsync(new MovingRequest { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 100, TargetClusterId = _app.ClusterId, TargetTopic = target,
            UseTargetSchema = TargetSchemaType.Subject, TargetSubject = target + "-value", CopyExactBytes = true });

        var read = await _app.ReadTopicAsync(target, useSchema: true);
        // The six seeded messages copied twice make 12, and each must carry the registered schema
        // id.
        Assert.Equal(12, read.Count);
        Assert.All(read, m => Assert.Equal(id, (int)m["SchemaId"]!));
    }

    [Fact]
    public async Task MovingKeepsNullAndBinaryHeaders()
    {
        var topic = AppFixture.NewName("headers");
        foreach (var name in new[] { topic, topic + "-exact", topic + "-text" })
            await _app.CreateTopicAsync(name);
        // The header none is null and bin is the bytes 0 and 255, covering both non-text header
        // cases.
        await _app.Controller<TopicPublishController>().PublishToTopic(new() { ClusterId = _app.ClusterId, Topic = topic, UseContext = true,
            Data = "{\"Headers\":{\"none\":null,\"bin\":[0,255]},\"Message\":1}" });
        MovingRequest Move(string target, bool exact) => new() { ClusterId = _app.ClusterId, Topic = topic, MaxResults = 10, TargetClusterId = _app.ClusterId, TargetTopic = target, CopyExactBytes = exact };
        // One move copies the exact bytes and the other does not; both must end with Success.
        Assert.Equal(OperationStatus.Success, (OperationStatus)(int)(await RunMoveAsync(Move(topic + "-exact", true)))["status"]!);
        Assert.Equal(OperationStatus.Success, (OperationStatus)(int)(await RunMoveAsync(Move(topic + "-text", false)))["status"]!);

        // A raw byte consumer reads the exact copy directly, so the header bytes are checked
        // without the app's decoding.
        using var consumer = new Confluent.Kafka.ConsumerBuilder<byte[], byte[]>(new KafkaClusterConfiguration { BootstrapServers = _app.Broker.BootstrapServers }.GetConsumerConfig()).Build();
        // Assigning partition 0 at offset 0 reads the single copied record without joining a
        // consumer group.
        consumer.Assign(new Confluent.Kafka.TopicPartitionOffset(topic + "-exact", 0, 0));
        var copied = consumer.Consume(TimeSpan.FromSeconds(10));
        // The null header stays null and the binary header keeps its exact bytes.
        Assert.Null(copied.Message.Headers.GetLastBytes("none"));
        Assert.Equal(new byte[] { 0, 255 }, copied.Message.Headers.GetLastBytes("bin"));
        var text = Assert.Single(await _app.ReadTopicAsync(topic + "-text"));
        // The non-exact copy still shows the none header as JSON null.
        Assert.Equal(JTokenType.Null, text["Headers"]!["none"]!.Type);
    }

    private async Task<JObject> RunMoveAsync(MovingRequest request)
    {
        // A failed start fails the test with its message; otherwise the fixture waits on the work
        // id and returns the finished results.
        var started = await _app.Controller<TopicQueryController>().StartMoving(request, default);
        Assert.True(started.Status == OperationStatus.Success, started.Message);
        return await _app.WaitForResultsAsync(started.Data.WorkId);
    }
}
