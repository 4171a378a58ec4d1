/*
 * Exercises the schema-registry side of the UI API against the shared app fixture. Schemas are
 * registered directly on SchemaManagementController, then read back, validated and deleted through
 * HTTP posts or further controller calls. The assertions fix listing order, version numbering,
 * compatibility checks and the error texts clients see. Each test works on its own subject from
 * AppFixture.NewName with a test-specific prefix, so version counts are not affected by other
 * tests. Register is the shared helper; its defaults of Avro and BACKWARD let a test name only
 * what it changes.
 */
using KafkaMagic.Core.Types;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.UiApi.Controllers;
using KafkaMagic.Core.UiApi.Model;
using Xunit;

namespace KafkaMagic.Tests;

/// <summary>
/// xUnit gives every class in the "app" collection the same AppFixture instance and does not run
/// these classes in parallel with each other.
/// </summary>
[Collection("app")]
public class SchemaTests
{
    /// <summary>
    /// A record with a single string field, the first version of every Avro subject here.
    /// </summary>
    private const string V1 = "{\"type\":\"record\",\"name\":\"User\",\"fields\":[{\"name\":\"name\",\"type\":\"string\"}]}";
    /// <summary>
    /// Adds an int field with a default, so data written with V1 can still be read; this makes it
    /// compatible with V1 under both BACKWARD and FULL.
    /// </summary>
    private const string V2WithDefault = "{\"type\":\"record\",\"name\":\"User\",\"fields\":[{\"name\":\"name\",\"type\":\"string\"},{\"name\":\"age\",\"type\":\"int\",\"default\":0}]}";
    /// <summary>
    /// Adds a string field with no default, which a reader of old V1 data cannot fill; this is what
    /// makes it incompatible under BACKWARD.
    /// </summary>
    private const string V2NoDefault = "{\"type\":\"record\",\"name\":\"User\",\"fields\":[{\"name\":\"name\",\"type\":\"string\"},{\"name\":\"city\",\"type\":\"string\"}]}";
    /// <summary>
    /// A JSON Schema document, registered with the type "Json" rather than "Avro".
    /// </summary>
    private const string JsonSchema = "{\"type\":\"object\",\"properties\":{\"id\":{\"type\":\"integer\"}}}";
    private readonly AppFixture _app;
    public SchemaTests(AppFixture app) => _app = app;

    /// <summary>
    /// Data on the response is the id the registry assigns. The compatibility sent here becomes the
    /// subject's level, which is why version 1 later reports FULL.
    /// </summary>
    private Task<OperationResponse<int>> Register(string subject, string schema, string type = "Avro", string compatibility = "BACKWARD")
        => _app.Controller<SchemaManagementController>().RegisterSchema(new SchemaMetadataRequest { ClusterId = _app.ClusterId, Subject = subject, Schema = schema, SchemaType = type, Compatibility = compatibility });

    [Fact]
    public async Task RegisteredSchemasAreListedWithVersionsAndData()
    {
        var subject = AppFixture.NewName("user-");
        var id1 = (await Register(subject, V1)).Data;
        // FULL is accepted because the added field has a default.
        var id2 = (await Register(subject, V2WithDefault, compatibility: "FULL")).Data;
        Assert.NotEqual(id1, id2);
        // Spacing does not make a new version; a changed default does.
        Assert.Equal(id2, (await Register(subject, V2WithDefault.Replace(",", ", "), compatibility: "FULL")).Data);
        // This registration becomes version 3, while the re-spaced copy above adds no version.
        Assert.NotEqual(id2, (await Register(subject, V2WithDefault.Replace("\"default\":0", "\"default\":1"), compatibility: "FULL")).Data);

        var subjects = await _app.PostAsync("/api/cluster/schemas", new { ClusterId = _app.ClusterId });
        var names = subjects["data"]!.Select(s => (string)s["subject"]!).ToList();
        Assert.Contains(subject, names);
        // Subjects must come back sorted by ordinal comparison, so upper-case names sort before
        // lower-case ones.
        Assert.Equal(names.OrderBy(n => n, StringComparer.Ordinal), names);

        var versions = await _app.PostAsync("/api/cluster/schema/versions", new { ClusterId = _app.ClusterId, Subject = subject });
        // Newest first: 3 from the changed default, 2 from V2WithDefault, 1 from V1.
        Assert.Equal(new[] { 3, 2, 1 }, versions["data"]!.Select(v => (int)v["version"]!));

        var data = await _app.PostAsync("/api/cluster/schema/data", new { ClusterId = _app.ClusterId, Subject = subject, Version = 1 });
        Assert.Equal(id1, (int)data["data"]!["id"]!);
        Assert.Equal("Avro", (string)data["data"]!["schemaType"]!);
        // Version 1 was registered under BACKWARD but reports FULL, so this is the subject's
        // current level and not a value stored per version.
        Assert.Equal("FULL", (string)data["data"]!["compatibility"]!);
        Assert.Contains("\"name\"", (string)data["data"]!["schema"]!);

        var json = AppFixture.NewName("json-");
        Assert.Equal(OperationStatus.Success, (await Register(json, JsonSchema, "Json")).Status);
        // With no Version given, the request still returns data for the subject's only schema.
        var jsonData = await _app.PostAsync("/api/cluster/schema/data", new { ClusterId = _app.ClusterId, Subject = json });
        Assert.Equal("Json", (string)jsonData["data"]!["schemaType"]!);

        // Version 9 does not exist on a subject with three versions, so the answer carries an
        // error instead of data.
        var missing = await _app.PostAsync("/api/cluster/schema/data", new { ClusterId = _app.ClusterId, Subject = subject, Version = 9 });
        Assert.Contains("not found", (string)missing["errors"]![0]!);
    }

    [Fact]
    public async Task ValidateAndCreateFollowTheSubjectsCompatibilityLevel()
    {
        var subject = AppFixture.NewName("compat-");
        await Register(subject, V1);

        // Validation sends no compatibility, so it is checked against the level the subject
        // already has, which is BACKWARD from the Register call above.
        async Task<Newtonsoft.Json.Linq.JObject> Validate(string schema, string type = "Avro") =>
            await _app.PostAsync("/api/cluster/schema/validate", new { ClusterId = _app.ClusterId, Subject = subject, Schema = schema, SchemaType = type });
        Assert.True((bool)(await Validate(V2WithDefault))["data"]!);
        Assert.False((bool)(await Validate(V2NoDefault))["data"]!);
        // A record with no name or fields is not a valid schema, so the answer is an error and not
        // a false result.
        Assert.NotEmpty((string)(await Validate("{\"type\":\"record\"}"))["errors"]![0]!);

        var refused = await Register(subject, V2NoDefault);
        Assert.Equal(OperationStatus.Failed, refused.Status);
        Assert.Contains("incompatible", refused.Errors[0]);
        // The same schema is accepted once the request carries NONE, so the level sent with a
        // registration is the one it is checked against.
        Assert.Equal(OperationStatus.Success, (await Register(subject, V2NoDefault, compatibility: "NONE")).Status);
    }

    [Fact]
    public async Task GlobalCompatibilityIsReported()
    {
        var result = await _app.PostAsync("/api/cluster/schema/getcompatibility", new { ClusterId = _app.ClusterId });
        // With no Subject in the request, the registry-wide level is returned, and the test
        // expects it to be BACKWARD.
        Assert.Equal("BACKWARD", (string)result["data"]!);
    }

    [Fact]
    public async Task DeletingAVersionThenTheSubject()
    {
        var subject = AppFixture.NewName("gone-");
        await Register(subject, V1);
        await Register(subject, V2WithDefault);
        var controller = _app.Controller<SchemaManagementController>();

        // Data holds the version numbers removed, here only 2.
        var version = await controller.DeleteSchemaVersion(new SchemaMetadataRequest { ClusterId = _app.ClusterId, Subject = subject, Version = 2 });
        Assert.Equal(new[] { 2 }, version.Data);
        var versions = await _app.PostAsync("/api/cluster/schema/versions", new { ClusterId = _app.ClusterId, Subject = subject });
        Assert.Equal(new[] { 1 }, versions["data"]!.Select(v => (int)v["version"]!));

        // Only version 1 remains at this point, so the permanent subject delete reports just [1].
        var subjectVersions = await controller.DeleteSchemaPermanent(new SchemaMetadataRequest { ClusterId = _app.ClusterId, Subject = subject });
        Assert.Equal(new[] { 1 }, subjectVersions.Data);
        var subjects = await _app.PostAsync("/api/cluster/schemas", new { ClusterId = _app.ClusterId });
        Assert.DoesNotContain(subjects["data"]!, s => (string)s["subject"]! == subject);
    }

    [Fact]
    public async Task MissingFieldsAndUnknownClusterAreReported()
    {
        // Each request leaves out one required field, and the first error must name it.
        var noSubject = await _app.PostAsync("/api/cluster/schema/versions", new { ClusterId = _app.ClusterId });
        Assert.Contains("Subject", (string)noSubject["errors"]![0]!);
        var noCluster = await _app.PostAsync("/api/cluster/schemas", new { });
        Assert.Contains("ClusterId", (string)noCluster["errors"]![0]!);
        var unknown = await _app.PostAsync("/api/cluster/schema/getcompatibility", new { ClusterId = "nope" });
        // An unknown ClusterId is answered with this exact message rather than a registry error.
        Assert.Equal("Cluster not found in the configuration store.", (string)unknown["errors"]![0]!);
    }
}
