/*
 * Drives the cluster configuration endpoints over HTTP through the shared app fixture: saving,
 * listing, reading, deleting and verifying cluster entries. It also checks how a stored SASL
 * password is replaced on read and kept on save, and how the file-backed store behaves across
 * restarts. Most tests share one running app, so each creates its own entries and finds them again
 * by the clusterId that save returns. The file-store and unknown-store tests start their own app
 * instances from explicit settings, so they can choose the store type, its connection and the
 * encryption key.
 */
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types.Interfaces;
using Xunit;

namespace KafkaMagic.Tests;

/// <summary>
/// Joining the "app" collection gives every test here the same AppFixture instance, and xUnit runs
/// tests of one collection one at a time.
/// </summary>
[Collection("app")]
public class ClusterConfigTests
{
    private readonly AppFixture _app;
    public ClusterConfigTests(AppFixture app) => _app = app;

    [Fact]
    public async Task SaveListReadDeleteCluster()
    {
        // Save answers with the generated id under data.clusterId, and the list call below is
        // expected to show that id with the label "to-delete".
        var saved = await _app.PostAsync("/api/clusterconfig/save", new { Configuration = _app.ClusterConfig("to-delete") });
        var id = (string)saved["data"]!["clusterId"]!;
        Assert.False(string.IsNullOrEmpty(id));

        var list = await _app.PostAsync("/api/clusterconfig/getlist", new { });
        Assert.Contains(list["data"]!, n => (string)n["clusterId"]! == id && (string)n["label"]! == "to-delete");

        var read = await _app.PostAsync("/api/clusterconfig/read", new { ClusterId = id });
        // The read must return the fixture broker's bootstrap servers, which shows the entry was
        // stored with the values that were sent.
        Assert.Equal(_app.Broker.BootstrapServers, (string)read["data"]!["bootstrapServers"]!);

        // Only the first delete of an id reports true; a second delete of the same id returns
        // false in data rather than an error.
        Assert.True((bool)(await _app.PostAsync("/api/clusterconfig/delete", new { ClusterId = id }))["data"]!);
        Assert.False((bool)(await _app.PostAsync("/api/clusterconfig/delete", new { ClusterId = id }))["data"]!);
        var gone = await _app.PostAsync("/api/clusterconfig/read", new { ClusterId = id });
        // A read of a deleted id puts this fixed text in errors, and other tests compare against
        // the same string.
        Assert.Equal("Cluster not found in the configuration store.", (string)gone["errors"]![0]!);
    }

    [Fact]
    public async Task PasswordsAreHiddenOnReadAndKeptWhenTheMarkerIsSavedBack()
    {
        // The password "pw" is saved once in plain form, and the read below must not return it.
        var saved = await _app.PostAsync("/api/clusterconfig/save", new { Configuration = new { ClusterName = "secret", BootstrapServers = "127.0.0.1:1", SaslPassword = "pw" } });
        var id = (string)saved["data"]!["clusterId"]!;

        var read = await _app.PostAsync("/api/clusterconfig/read", new { ClusterId = id });
        // The read puts some other value in saslPassword in place of the real password; the test
        // only requires that it differs from "pw".
        var marker = (string)read["data"]!["saslPassword"]!;
        Assert.NotEqual("pw", marker);

        // Sending that value back with a new name checks that save keeps the stored password while
        // still updating the other fields.
        await _app.PostAsync("/api/clusterconfig/save", new { Configuration = new { ClusterId = id, ClusterName = "secret2", BootstrapServers = "127.0.0.1:1", SaslPassword = marker } });
        // Reading through IClusterConfigProvider from the service container goes around the HTTP
        // read, so the real stored password is visible here.
        var stored = await _app.Service<IClusterConfigProvider>().GetConfigurationAsync("", id);
        Assert.Equal("pw", stored.SaslPassword);
        Assert.Equal("secret2", stored.ClusterName);
    }

    [Fact]
    public async Task SaveAndVerifyRequireNameAndBootstrapServers()
    {
        // A missing ClusterName makes save fail with status 2 and a message naming the field, and
        // a missing BootstrapServers is checked the same way.
        var noName = await _app.PostAsync("/api/clusterconfig/save", new { Configuration = new { BootstrapServers = "x:1" } });
        Assert.Equal(2, (int)noName["status"]!);
        Assert.Contains("ClusterName", (string)noName["message"]!);
        var noServers = await _app.PostAsync("/api/clusterconfig/save", new { Configuration = new { ClusterName = "x" } });
        Assert.Contains("BootstrapServers", (string)noServers["message"]!);

        // Unlike save, verify reports problems inside data.message and gathers all of them, joined
        // by a newline, with the name check first.
        var verify = await _app.PostAsync("/api/clusterconfig/verify", new { Configuration = new { ClusterName = "" } });
        Assert.Equal("Cluster Name is required.\nBootstrapServers parameter is required.", (string)verify["data"]!["message"]!);
    }

    [Fact]
    public async Task VerifyReportsClusterAndRegistryConnections()
    {
        // With the fixture's settings both the broker and the Schema Registry connect, and the two
        // outcomes are joined into one sentence.
        var ok = await _app.PostAsync("/api/clusterconfig/verify", new { Configuration = _app.ClusterConfig("local") });
        Assert.Equal("Successfully connected to the cluster. Validated connection to Schema Registry.", (string)ok["data"]!["message"]!);

        // The second argument is reported as the registry address, so only the registry check
        // fails: the message begins with the cluster success text and result is 2.
        var noRegistry = await _app.PostAsync("/api/clusterconfig/verify", new { Configuration = _app.ClusterConfig("local", "http://127.0.0.1:1") });
        Assert.StartsWith("Connected to the cluster. Failed connecting to Schema Registry at 'http://127.0.0.1:1'", (string)noRegistry["data"]!["message"]!);
        Assert.Equal(2, (int)noRegistry["data"]!["result"]!);

        // Nothing is expected to answer on local port 1, and SocketTimeoutMs of 1000 keeps the
        // failed attempt short.
        var noCluster = await _app.PostAsync("/api/clusterconfig/verify", new { Configuration = new { ClusterName = "x", BootstrapServers = "127.0.0.1:1", SocketTimeoutMs = 1000 } });
        Assert.StartsWith("Failed connecting to the cluster: ", (string)noCluster["data"]!["message"]!);
    }

    [Fact]
    public async Task FileStoreKeepsConfigurationsEncryptedAcrossRestarts()
    {
        // A fresh temp file name keeps runs from sharing one database; Settings builds the same
        // file-store setup with a chosen key, and Pooling=false leaves no pooled connection
        // holding the file after an app is disposed.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        Dictionary<string, string?> Settings(string key) => new() { ["CONFIG_STORE_TYPE"] = "file", ["CONFIG_STORE_CONNECTION"] = $"Data Source={file};Pooling=false", ["CONFIG_ENCRYPTION_KEY"] = key };

        string id;
        // Each using block starts and then disposes its own app, so the later blocks open the file
        // the way a restarted process would.
        using (var first = AppFixture.StartApp(Settings("right")))
            id = (string)(await AppFixture.PostAsync(first.CreateClient(), "/api/clusterconfig/save", new { Configuration = new { ClusterName = "filed", BootstrapServers = "h:1", SaslPassword = "pw" } }))["data"]!["clusterId"]!;
        // The cluster name must not appear as plain text anywhere in the file, which shows the
        // record is stored encrypted.
        Assert.DoesNotContain("filed", File.ReadAllText(file));

        using (var again = AppFixture.StartApp(Settings("right")))
        {
            var read = await AppFixture.PostAsync(again.CreateClient(), "/api/clusterconfig/read", new { ClusterId = id });
            Assert.Equal("filed", (string)read["data"]!["clusterName"]!);
        }
        // With a different key the record cannot be decrypted, and it is reported exactly like a
        // missing cluster rather than as an error of its own.
        using (var wrongKey = AppFixture.StartApp(Settings("wrong")))
        {
            var read = await AppFixture.PostAsync(wrongKey.CreateClient(), "/api/clusterconfig/read", new { ClusterId = id });
            Assert.Equal("Cluster not found in the configuration store.", (string)read["errors"]![0]!);
        }
    }

    [Fact]
    public void UnknownStoreTypeStopsStart()
    {
        // StartApp may wrap the failure, so GetBaseException reaches the innermost exception,
        // whose message names the setting with a KMAGIC_ prefix even though the dictionary key has
        // none.
        var e = Assert.ThrowsAny<Exception>(() => AppFixture.StartApp(new() { ["CONFIG_STORE_TYPE"] = "cloud" }));
        Assert.Equal("Unknown KMAGIC_CONFIG_STORE_TYPE value.", e.GetBaseException().Message);
    }
}
