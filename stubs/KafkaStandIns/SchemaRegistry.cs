// Stand-in for a Confluent-style schema registry, written for this project's tests and tries: the
// REST routes that Confluent.SchemaRegistry's client and the project's SchemaClient.RestService
// call, on a loopback HTTP port, with everything in memory. Avro and JSON schemas are accepted;
// compatibility is checked for real on Avro schemas by the levels' rules (JSON schemas are only
// parsed). Errors carry the registry's error_code values.
using Avro;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KafkaStandIns;

public class SchemaRegistry
{
    private record StoredSchema(int Id, string Text, string Type, string Normal, JArray References);
    private record SubjectVersion(int Version, StoredSchema Schema) { public bool Deleted { get; set; } }

    private class RegistryException : Exception
    {
        public int Code { get; }
        public RegistryException(int code, string message) : base(message) => Code = code;
    }

    private readonly object _lock = new();
    private readonly List<StoredSchema> _schemas = new();
    private readonly Dictionary<string, List<SubjectVersion>> _subjects = new();
    private readonly Dictionary<string, string> _subjectLevels = new();
    private string _globalLevel = "BACKWARD";
    private WebApplication _app = null!;

    public string Url { get; private set; } = "";

    public static async Task<SchemaRegistry> StartAsync(int port = 0)
    {
        var registry = new SchemaRegistry();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        registry._app = builder.Build();
        registry.Map(registry._app);
        await registry._app.StartAsync();
        registry.Url = registry._app.Urls.First();
        return registry;
    }

    public Task StopAsync() => _app.StopAsync();

    /// <summary>Ends when the host shuts down, on Ctrl+C or SIGTERM.</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    private void Map(WebApplication app)
    {
        // The deleted query flag is not read, so soft-deleted subjects are never listed.
        // Confluent's registry also lists them when deleted=true is given.
        Route(app, "GET", "/subjects", c => _subjects.Where(s => s.Value.Any(v => !v.Deleted)).Select(s => s.Key).OrderBy(s => s).ToList());
        Route(app, "GET", "/subjects/{subject}/versions", c => Live(Subject(c)).Select(v => v.Version).ToList());
        Route(app, "GET", "/subjects/{subject}/versions/{version}", c => VersionJson(Subject(c), Version(c, c.Request.Query["deleted"] == "true")));
        Route(app, "POST", "/subjects/{subject}/versions", c => new { id = Register(Subject(c), Body(c)) });
        Route(app, "POST", "/subjects/{subject}", c => Lookup(Subject(c), Body(c)));
        Route(app, "GET", "/schemas/ids/{id}", c => SchemaJson(SchemaById(int.Parse(Arg(c, "id")))));
        // The version in the path is not read, so the check runs against the latest or all
        // versions by the subject's level, as at registration. Confluent's registry tests against
        // the version named.
        Route(app, "POST", "/compatibility/subjects/{subject}/versions/{version}", c => new { is_compatible = IsCompatible(Subject(c), Body(c)) });
        Route(app, "GET", "/config", c => new { compatibilityLevel = _globalLevel });
        Route(app, "PUT", "/config", c => new { compatibility = _globalLevel = Level(Body(c)) });
        // A defaultToGlobal query flag is not read, so a subject without its own level always gets
        // 40408. Confluent's registry answers with the global level when that flag is true.
        Route(app, "GET", "/config/{subject}", c => new { compatibilityLevel = _subjectLevels.TryGetValue(Subject(c), out var l) ? l : throw new RegistryException(40408, $"Subject '{Subject(c)}' does not have subject-level compatibility configured") });
        Route(app, "PUT", "/config/{subject}", c => new { compatibility = _subjectLevels[Subject(c)] = Level(Body(c)) });
        Route(app, "DELETE", "/subjects/{subject}/versions/{version}", c => DeleteVersion(c));
        Route(app, "DELETE", "/subjects/{subject}", c => DeleteSubject(Subject(c), c.Request.Query["permanent"] == "true"));
    }

    private void Route(WebApplication app, string method, string pattern, Func<HttpContext, object> handler)
    {
        app.MapMethods(pattern, new[] { method }, async (HttpContext c) =>
        {
            c.Items["body"] = await new StreamReader(c.Request.Body).ReadToEndAsync();
            object result;
            int status = 200;
            try
            {
                lock (_lock) result = handler(c);
            }
            catch (RegistryException e)
            {
                status = e.Code > 999 ? e.Code / 100 : e.Code;
                result = new { error_code = e.Code, message = e.Message };
            }
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/vnd.schemaregistry.v1+json";
            await c.Response.WriteAsync(JsonConvert.SerializeObject(result));
        });
    }

    private static string Arg(HttpContext c, string name) => Uri.UnescapeDataString((string)c.Request.RouteValues[name]!);
    private static string Subject(HttpContext c) => Arg(c, "subject");

    private static JObject Body(HttpContext c) => JObject.Parse((string)c.Items["body"]!);

    private static string Level(JObject body)
    {
        var level = ((string?)body["compatibility"])?.ToUpperInvariant();
        string[] levels = { "NONE", "BACKWARD", "FORWARD", "FULL", "BACKWARD_TRANSITIVE", "FORWARD_TRANSITIVE", "FULL_TRANSITIVE" };
        return levels.Contains(level) ? level! : throw new RegistryException(42203, "Invalid compatibility level");
    }

    private List<SubjectVersion> Live(string subject)
    {
        var live = _subjects.TryGetValue(subject, out var versions) ? versions.Where(v => !v.Deleted).ToList() : new();
        return live.Count > 0 ? live : throw new RegistryException(40401, $"Subject '{subject}' not found.");
    }

    private SubjectVersion Version(HttpContext c, bool includeDeleted)
    {
        var subject = Subject(c);
        var text = Arg(c, "version");
        var versions = includeDeleted && _subjects.TryGetValue(subject, out var all) && all.Count > 0 ? all : Live(subject);
        var found = text is "latest" or "-1" ? versions[^1] : versions.FirstOrDefault(v => v.Version.ToString() == text);
        return found ?? throw new RegistryException(40402, $"Version {text} not found.");
    }

    private static object SchemaJson(StoredSchema s) => s.Type == "AVRO"
        ? new { schema = s.Text, references = s.References }
        : new { schema = s.Text, schemaType = s.Type, references = s.References };

    private static JObject VersionJson(string subject, SubjectVersion v)
    {
        var json = JObject.FromObject(SchemaJson(v.Schema));
        json["subject"] = subject;
        json["version"] = v.Version;
        json["id"] = v.Schema.Id;
        return json;
    }

    private StoredSchema SchemaById(int id)
        => _schemas.FirstOrDefault(s => s.Id == id) ?? throw new RegistryException(40403, "Schema not found");

    /// <summary>
    /// Parses the body's schema by its type; the normalized text (the parsed Avro schema's full JSON
    /// form, compact JSON otherwise) is what sameness is judged by. Apache.Avro's JSON form leaves
    /// out a field's sort order, so the orders other than ascending are added to it.
    /// </summary>
    private static (string Text, string Type, string Normal, Schema? Avro) Parse(JObject body)
    {
        var text = (string?)body["schema"] ?? throw new RegistryException(42201, "Empty schema");
        var type = ((string?)body["schemaType"] ?? "AVRO").ToUpperInvariant();
        try
        {
            var json = JToken.Parse(text);
            var normal = json.ToString(Formatting.None);
            var avro = type == "AVRO" ? Schema.Parse(text) : null;
            var orders = json.SelectTokens("$..order").Where(o => o.ToString() != "ascending").Select(o => $" {o.Parent!.Parent!["name"]}:{o}");
            // Only AVRO and JSON are accepted, so PROTOBUF gets 42201 here, whereas Confluent's
            // registry accepts Protobuf schemas.
            return type switch
            {
                "AVRO" => (text, type, avro + string.Concat(orders), avro),
                "JSON" => (text, type, normal, null),
                _ => throw new RegistryException(42201, $"Unsupported schema type {type}")
            };
        }
        catch (Exception e) when (e is JsonException or SchemaParseException or AvroException)
        {
            throw new RegistryException(42201, $"Invalid schema: {e.Message}");
        }
    }

    private int Register(string subject, JObject body)
    {
        var parsed = Parse(body);
        var versions = _subjects.TryGetValue(subject, out var v) ? v : _subjects[subject] = new();
        var same = versions.FirstOrDefault(x => !x.Deleted && x.Schema.Type == parsed.Type && x.Schema.Normal == parsed.Normal);
        if (same != null) return same.Schema.Id;
        if (!Compatible(subject, parsed.Type, parsed.Avro))
            throw new RegistryException(409, "Schema being registered is incompatible with an earlier schema for subject \"" + subject + "\"");

        var stored = _schemas.FirstOrDefault(s => s.Type == parsed.Type && s.Normal == parsed.Normal);
        if (stored == null)
        {
            // References are kept as sent, neither resolved nor checked, and play no part in
            // sameness. Confluent's registry resolves them and rejects a reference to a missing
            // subject or version.
            stored = new StoredSchema(_schemas.Count + 1, parsed.Text, parsed.Type, parsed.Normal, body["references"] as JArray ?? new JArray());
            _schemas.Add(stored);
        }
        versions.Add(new SubjectVersion(versions.Count == 0 ? 1 : versions.Max(x => x.Version) + 1, stored));
        return stored.Id;
    }

    private JObject Lookup(string subject, JObject body)
    {
        var parsed = Parse(body);
        var found = Live(subject).FirstOrDefault(x => x.Schema.Type == parsed.Type && x.Schema.Normal == parsed.Normal);
        return VersionJson(subject, found ?? throw new RegistryException(40403, "Schema not found"));
    }

    private bool IsCompatible(string subject, JObject body)
    {
        var parsed = Parse(body);
        return Compatible(subject, parsed.Type, parsed.Avro);
    }

    /// <summary>
    /// Checks a new schema against the subject's latest version, or all its versions for the
    /// transitive levels, by the subject's level (else the global one).
    /// </summary>
    private bool Compatible(string subject, string type, Schema? schema)
    {
        var level = _subjectLevels.TryGetValue(subject, out var l) ? l : _globalLevel;
        var existing = _subjects.TryGetValue(subject, out var v) ? v.Where(x => !x.Deleted && x.Schema.Type == "AVRO").ToList() : new();
        if (level == "NONE" || schema == null || type != "AVRO" || existing.Count == 0) return true;
        if (!level.EndsWith("_TRANSITIVE")) existing = existing.TakeLast(1).ToList();
        foreach (var old in existing.Select(x => Schema.Parse(x.Schema.Text)))
        {
            if (level.StartsWith("BACKWARD") || level.StartsWith("FULL"))
                if (!AvroCompatibility.CanRead(schema, old)) return false;
            if (level.StartsWith("FORWARD") || level.StartsWith("FULL"))
                if (!AvroCompatibility.CanRead(old, schema)) return false;
        }
        return true;
    }

    private int DeleteVersion(HttpContext c)
    {
        var subject = Subject(c);
        bool permanent = c.Request.Query["permanent"] == "true";
        var version = Version(c, permanent);
        if (!permanent) version.Deleted = true;
        else if (!version.Deleted)
            throw new RegistryException(40407, $"Subject '{subject}' Version {version.Version} was not deleted first before being permanently deleted");
        else
            _subjects[subject].Remove(version);
        return version.Version;
    }

    private List<int> DeleteSubject(string subject, bool permanent)
    {
        if (!permanent)
        {
            var live = Live(subject);
            live.ForEach(x => x.Deleted = true);
            return live.Select(x => x.Version).ToList();
        }
        if (!_subjects.TryGetValue(subject, out var versions) || versions.Count == 0)
            throw new RegistryException(40401, $"Subject '{subject}' not found.");
        if (versions.Any(x => !x.Deleted))
            throw new RegistryException(40405, $"Subject '{subject}' was not deleted first before being permanently deleted");
        _subjects.Remove(subject);
        _subjectLevels.Remove(subject);
        return versions.Select(x => x.Version).ToList();
    }
}

/// <summary>
/// Avro schema resolution: can data written with the writer schema be read with the reader schema.
/// </summary>
public static class AvroCompatibility
{
    public static bool CanRead(Schema reader, Schema writer)
    {
        if (reader is LogicalSchema lr) reader = lr.BaseSchema;
        if (writer is LogicalSchema lw) writer = lw.BaseSchema;
        if (writer is UnionSchema wu) return wu.Schemas.All(w => CanRead(reader, w));
        if (reader is UnionSchema ru) return ru.Schemas.Any(r => CanRead(r, writer));
        switch (reader)
        {
            case RecordSchema rr when writer is RecordSchema wr:
                return rr.Name == wr.Name && rr.Fields.All(f =>
                    wr.TryGetField(f.Name, out var wf) || f.Aliases?.Any(a => wr.TryGetField(a, out wf)) == true
                        ? CanRead(f.Schema, wf!.Schema)
                        : f.DefaultValue != null);
            case EnumSchema re when writer is EnumSchema we:
                return re.Name == we.Name && (re.Default != null || we.Symbols.All(re.Symbols.Contains));
            case FixedSchema rf when writer is FixedSchema wf:
                return rf.Name == wf.Name && rf.Size == wf.Size;
            case ArraySchema ra when writer is ArraySchema wa:
                return CanRead(ra.ItemSchema, wa.ItemSchema);
            case MapSchema rm when writer is MapSchema wm:
                return CanRead(rm.ValueSchema, wm.ValueSchema);
        }
        return reader.Tag == writer.Tag && reader is PrimitiveSchema || (writer.Tag, reader.Tag) switch
        {
            (Schema.Type.Int, Schema.Type.Long or Schema.Type.Float or Schema.Type.Double) => true,
            (Schema.Type.Long, Schema.Type.Float or Schema.Type.Double) => true,
            (Schema.Type.Float, Schema.Type.Double) => true,
            (Schema.Type.String, Schema.Type.Bytes) or (Schema.Type.Bytes, Schema.Type.String) => true,
            _ => false
        };
    }
}
