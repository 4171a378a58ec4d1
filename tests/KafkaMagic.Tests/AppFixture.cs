using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System.Text;
using Xunit;

namespace KafkaMagic.Tests;

/// <summary>
/// The program as Program.cs and Startup join it, on a test server; gated controllers are built
/// from the services it registers.
/// </summary>
public class AppFixture : IDisposable
{
    public WebApplicationFactory<Program> Factory { get; }
    public HttpClient Client { get; }

    public AppFixture()
    {
        Environment.SetEnvironmentVariable("KMAGIC_CONFIG_STORE_TYPE", "memory");
        Factory = new WebApplicationFactory<Program>();
        Client = Factory.CreateClient();
    }

    public async Task<JObject> PostAsync(string route, object body)
    {
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(body);
        var response = await Client.PostAsync(route, new StringContent(json, Encoding.UTF8, "application/json"));
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    public T Controller<T>() where T : class
        => ActivatorUtilities.CreateInstance<T>(Factory.Services.CreateScope().ServiceProvider);

    public void Dispose() => Factory.Dispose();
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture> { }
