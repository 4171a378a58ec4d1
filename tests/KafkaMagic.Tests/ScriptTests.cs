/*
 * Runs automation scripts through AutomationScriptController against the cluster the scripts call
 * 'local'. StartAutomationScript returns a WorkId at once, and the results are then polled with
 * GetAutomationScriptResults until WorkCompleted is set. Every call builds a fresh controller, and
 * settings passed in also reach the connector handed to it, so one run can enable topic deletion
 * or shorten the timeout. Results reach the poll through other controller instances, so the work
 * storage outlives any one controller. The tests cover return values and progress output,
 * validate-only dry runs, error texts with script positions, cancellation and the timeout.
 */
using KafkaMagic.Core.Connector;
using KafkaMagic.Core.Types;
using KafkaMagic.Core.UiApi.Controllers;
using KafkaMagic.Core.UiApi.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KafkaMagic.Tests;

[Collection("app")]
public class ScriptTests
{
    private readonly AppFixture _app;
    public ScriptTests(AppFixture app) => _app = app;

    /// <summary>
    /// Settings given reach the controller and its connector.
    /// </summary>
    private AutomationScriptController Scripts(params object[] settings)
        => _app.Controller<AutomationScriptController>(settings.Append(_app.Controller<AutomationScriptConnector>(settings)).ToArray());

    /// <summary>
    /// args are settings for this one run. The start is asserted first, so a refused start fails
    /// here instead of polling an empty WorkId.
    /// </summary>
    private async Task<AutomationScriptResponse> RunAsync(string script, bool validateOnly = false, params object[] args)
    {
        var started = Scripts(args).StartAutomationScript(new AutomationScriptRequest { Script = script, ValidateOnly = validateOnly });
        Assert.Equal(OperationStatus.Success, started.Status);
        return await WaitAsync(started.Data.WorkId);
    }

    private async Task<AutomationScriptResponse> WaitAsync(string workId)
    {
        // 600 polls of 100 ms give about a minute before a TimeoutException that carries the
        // WorkId.
        for (int i = 0; i < 600; i++)
        {
            var results = Scripts().GetAutomationScriptResults(new AutomationScriptRequest { WorkId = workId }).Data;
            if (results.WorkCompleted) return results;
            await Task.Delay(100);
        }
        throw new TimeoutException(workId);
    }

    [Fact]
    public async Task ScriptUsesClusterAndRegistryAndReturnsItsValue()
    {
        var topic = AppFixture.NewName("script");
        // The $$ raw string needs doubled braces for interpolation, so the script's own single
        // braces stay literal.
        var result = await RunAsync($$"""
            var topic = createTopic('local', '{{topic}}', 2, 1);
            publishMessages('local', '{{topic}}', [{ Message: { n: 1 } }, { Message: { n: 2 }, Key: 'k' }, { Message: { n: 3 }, Partition: 1 }]);
            reportProgress({ step: 'published' });
            reportProgress('plain text');
            var found = topic.search(function (c) { return c.Message.n >= 2; }, { MaxResults: 10 });
            var stats = topic.getStats();
            var id = registerSchema('local', '{{topic}}-value', { type: 'record', name: 'R', fields: [{ name: 'n', type: 'int' }] }, 'Avro', 'BACKWARD');
            return { found: found.map(function (m) { return m.payload.n; }).sort(), partitions: stats.length,
                     metadata: getMetadata('local', '{{topic}}').Partitions.length, id: id, schema: JSON.parse(getSchema('local', '{{topic}}-value')).name };
            """);

        Assert.True(result.Status == OperationStatus.Success, result.ExceptionMessage);
        // Results is a JSON array holding the reportProgress values in call order, followed by the
        // script's return value as the last element.
        var results = JArray.Parse(result.Results);
        Assert.Equal("published", (string)results[0]["step"]!);
        Assert.Equal("plain text", (string)results[1]!);
        var value = results[2];
        // The predicate keeps n >= 2, which gives messages 2 and 3. The script sorts them, so the
        // order across partitions does not matter.
        Assert.Equal(new[] { 2, 3 }, value["found"]!.Select(n => (int)n));
        // getStats returns one entry per partition, and the topic was created with 2.
        Assert.Equal(2, (int)value["partitions"]!);
        Assert.Equal(2, (int)value["metadata"]!);
        Assert.True((int)value["id"]! > 0);
        Assert.Equal("R", (string)value["schema"]!);
    }

    [Fact]
    public async Task ValidateOnlyChangesNothingButKeepsItsChecks()
    {
        var topic = AppFixture.NewName("dry");
        // In validate-only mode createTopic reports success, yet the cluster metadata checked next
        // must not contain the topic.
        var once = await RunAsync($"createTopic('local', '{topic}', 1, 1); return getMetadata('local').Topics.length;", validateOnly: true);
        Assert.Equal(OperationStatus.Success, once.Status);
        var metadata = await _app.PostAsync("/api/cluster/metadata", new { ClusterId = _app.ClusterId });
        Assert.DoesNotContain(metadata["data"]!["topics"]!, t => (string)t["topic"]! == topic);

        // In the same dry run getAvroSchema answers from the schema passed to createTopic, even
        // though nothing reached the cluster.
        var withSchema = await RunAsync($"createTopic('local', '{topic}', 1, 1, {{ type: 'record', name: 'S', fields: [] }}); return JSON.parse(getAvroSchema('local', '{topic}')).name;", validateOnly: true);
        Assert.True(withSchema.Status == OperationStatus.Success, withSchema.ExceptionMessage);
        Assert.Equal("S", (string)JArray.Parse(withSchema.Results)[0]!);

        // The second createTopic fails because the dry run remembers the topic the first call
        // pretended to create.
        var twice = await RunAsync($"createTopic('local', '{topic}', 1, 1); createTopic('local', '{topic}', 1, 1);", validateOnly: true);
        Assert.Equal(OperationStatus.Failed, twice.Status);
        Assert.Contains($"createTopic: Topic '{topic}' already exists.", twice.ExceptionMessage);

        // The positional true is validateOnly; the setting enables deletion for this run. The
        // second delete fails because the first removed the topic from the dry-run state.
        var deleted = await RunAsync($"var t = createTopic('local', '{topic}', 1, 1); t.delete(); t.delete();", true, AppFixture.Settings("ALLOW_TOPIC_DELETE", "true"));
        Assert.Contains($"Topic.delete: Topic '{topic}' doesn't exist.", deleted.ExceptionMessage);
        // Without that setting, deletion is refused even in validate-only mode.
        var refused = await RunAsync($"new Topic('local', '{topic}').delete();", true);
        Assert.Contains("Topic deletion is disabled in app configuration.", refused.ExceptionMessage);
    }

    [Fact]
    public async Task FailuresAndBadRequestsAreReported()
    {
        // The two newlines put b.x on the script's third line.
        var thrown = await RunAsync("var a = 1;\nvar b = null;\nreturn b.x;");
        Assert.Equal(OperationStatus.Failed, thrown.Status);
        // The position is the script's own line.
        Assert.Matches(@"TypeError.* \(Script:3:\d+\)$", thrown.ExceptionMessage);

        // Errors raised inside script functions begin with the function's name.
        var unknown = await RunAsync("getMetadata('no-such-cluster');");
        Assert.Contains("getMetadata: Can't find configuration record for cluster name 'no-such-cluster'", unknown.ExceptionMessage);

        // A whitespace-only script is rejected before any work is queued, so the answer carries no
        // WorkId.
        var blank = Scripts().StartAutomationScript(new AutomationScriptRequest { Script = " " });
        Assert.Equal(OperationStatus.IncorrectInput, blank.Status);
        Assert.Equal("Script is required.", blank.Errors[0]);

        var missing = Scripts().GetAutomationScriptResults(new AutomationScriptRequest { WorkId = "nope" });
        Assert.StartsWith("Work item not found in the results storage.", missing.Errors[0]);
    }

    [Fact]
    public async Task CancelStopsQueuedAndRunningScriptsAndTheTimeoutStopsLongOnes()
    {
        // The long delay keeps this script running, so the test treats the next one as queued
        // behind it.
        var running = Scripts().StartAutomationScript(new AutomationScriptRequest { Script = "delay(60000); return 'late';" }).Data.WorkId;
        var queued = Scripts().StartAutomationScript(new AutomationScriptRequest { Script = "return 'ran';" }).Data.WorkId;
        // Gives the first script time to start before anything is cancelled.
        await Task.Delay(500);

        // The queued item is cancelled first so it cannot start when the running one stops. An
        // unknown WorkId gives false rather than an error.
        Assert.True(Scripts().CancelAutomationScript(new AutomationScriptRequest { WorkId = queued }).Data);
        Assert.True(Scripts().CancelAutomationScript(new AutomationScriptRequest { WorkId = running }).Data);
        Assert.False(Scripts().CancelAutomationScript(new AutomationScriptRequest { WorkId = "nope" }).Data);

        var cancelled = await WaitAsync(running);
        Assert.Equal(OperationStatus.Failed, cancelled.Status);
        // A cancelled run still completes, as Failed, with the position of the interrupted delay
        // call.
        Assert.Matches(@"Script cancelled\. .*\(Script:1:\d+\)$", cancelled.ExceptionMessage);
        // Leaves the freed worker time to pick up the queued item, had it still been there.
        await Task.Delay(300);
        // A cancelled queued item loses its WorkId and never runs.
        Assert.Null(Scripts().GetAutomationScriptResults(new AutomationScriptRequest { WorkId = queued }).Data);

        // With a one-second timeout the 60-second delay is stopped with the same "Script
        // cancelled." text a manual cancel gives.
        var timedOut = await RunAsync("delay(60000);", false, AppFixture.Settings("SCRIPT_TIMEOUT_SEC", "1"));
        Assert.Contains("Script cancelled.", timedOut.ExceptionMessage);
    }
}
