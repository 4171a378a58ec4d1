using Xunit;

namespace KafkaMagic.Tests;

[Collection("app")]
public class StartTests
{
    private readonly AppFixture _app;
    public StartTests(AppFixture app) => _app = app;

    [Fact]
    public async Task PingAnswersServerTime()
    {
        var text = await _app.Client.GetStringAsync("/api/ping");
        var time = Newtonsoft.Json.JsonConvert.DeserializeObject<DateTimeOffset>(text);
        Assert.True(DateTimeOffset.UtcNow - time < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task EmptyMemoryStoreListsNoClusters()
    {
        var result = await _app.PostAsync("/api/clusterconfig/getlist", new { });
        Assert.Empty(result["data"]!);
        Assert.Equal(0, (int)result["status"]!);
    }
}
