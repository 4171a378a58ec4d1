using KafkaStandIns;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System.Security.Claims;
using System.Text;
using Xunit;

namespace KafkaMagic.Tests;

/// <summary>
/// The program as Program.cs and Startup join it, on a test server, with the Kafka and schema
/// registry stand-ins started in-process and saved as the cluster "local". Gated controllers are
/// built from the services the program registers.
/// </summary>
public class AppFixture : IDisposable
{
    public KafkaBroker Broker { get; } = new();
    public SchemaRegistry Registry { get; }
    public WebApplicationFactory<Program> Factory { get; }
    public HttpClient Client { get; }
    public string ClusterId { get; }

    public AppFixture()
    {
        Broker.Start();
        Registry = SchemaRegistry.StartAsync().Result;
        Factory = StartApp(new() { ["CONFIG_STORE_TYPE"] = "memory" });
        Client = Factory.CreateClient();
        ClusterId = (string)PostAsync("/api/clusterconfig/save", new { Configuration = ClusterConfig("local") }).Result["data"]!["clusterId"]!;
    }

    /// <summary>
    /// Starts another instance of the program with the given KMAGIC_ settings.
    /// </summary>
    public static WebApplicationFactory<Program> StartApp(Dictionary<string, string?> settings)
    {
        foreach (var (name, value) in settings) Environment.SetEnvironmentVariable("KMAGIC_" + name, value);
        var factory = new WebApplicationFactory<Program>();
        factory.CreateClient();
        foreach (var name in settings.Keys) Environment.SetEnvironmentVariable("KMAGIC_" + name, null);
        return factory;
    }

    public object ClusterConfig(string name, string? registryUrl = null) => new
    {
        ClusterName = name,
        BootstrapServers = Broker.BootstrapServers,
        SchemaRegistry = new { SchemaRegistryUrl = registryUrl ?? Registry.Url }
    };

    public Task<JObject> PostAsync(string route, object body) => PostAsync(Client, route, body);

    public static async Task<JObject> PostAsync(HttpClient client, string route, object body)
    {
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(body);
        var response = await client.PostAsync(route, new StringContent(json, Encoding.UTF8, "application/json"));
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A controller built from the program's services, called behind the licence gate; args
    /// replace services of their type.
    /// </summary>
    public T Controller<T>(params object[] args) where T : class
        => ActivatorUtilities.CreateInstance<T>(Factory.Services.CreateScope().ServiceProvider, args);

    /// <summary>
    /// Attaches a signed-in user to a controller, as MVC does after constructing it.
    /// </summary>
    public static T AsUser<T>(T controller, string name) where T : ControllerBase
    {
        var user = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, name) }, "Bearer"));
        controller.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext { User = user } };
        return controller;
    }

    public static IConfiguration Settings(string name, string value)
        => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { [name] = value }).Build();

    public static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    public async Task CreateTopicAsync(string topic, int partitions = 1)
    {
        var created = await Controller<KafkaMagic.Core.UiApi.Controllers.ClusterManagementController>().CreateTopic(new() { ClusterId = ClusterId, Topic = topic, NumPartitions = partitions, ReplicationFactor = 1 });
        Assert.True(created.Data, string.Join(", ", created.Errors ?? new()));
    }

    /// <summary>
    /// Starts a topic query over HTTP and waits for it to complete; returns its last results page.
    /// </summary>
    public async Task<JObject> QueryAsync(object request)
    {
        var started = await PostAsync("/api/topic/querystart", request);
        var workId = (string?)started["data"]?["workId"] ?? throw new InvalidOperationException(started.ToString());
        return await WaitForResultsAsync(workId);
    }

    /// <summary>
    /// Polls a query or moving work item until it completes; returns its last results page.
    /// </summary>
    public async Task<JObject> WaitForResultsAsync(string workId)
    {
        for (int i = 0; i < 300; i++)
        {
            var results = await PostAsync("/api/topic/queryresults", new { WorkId = workId });
            if ((bool)results["data"]!["workCompleted"]!) return (JObject)results["data"]!;
            await Task.Delay(100);
        }
        throw new TimeoutException(workId);
    }

    public async Task<List<JToken>> ReadTopicAsync(string topic, bool useSchema = false)
        => (await QueryAsync(new { ClusterId, Topic = topic, MaxResults = 1000, UseSchema = useSchema }))["results"]!.ToList();

    public T Service<T>() where T : notnull => Factory.Services.GetRequiredService<T>();

    public void Dispose()
    {
        Factory.Dispose();
        Registry.StopAsync().Wait();
    }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture> { }
