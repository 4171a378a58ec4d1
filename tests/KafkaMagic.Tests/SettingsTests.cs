/*
 * Checks the settings and account endpoints through the fixture's HTTP client. Ping must return
 * current server time. Settings must carry the editor typing files, delete flags and route urls.
 * Version and info lookups must fall back when their remote host is unset, token requests must be
 * refused when no licence server is configured, and licensed routes must answer 401 to a missing,
 * malformed or foreign-signed token.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using KafkaMagic.Core.UiApi.Controllers;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KafkaMagic.Tests;

[Collection("app")]
public class SettingsTests
{
    private readonly AppFixture _app;
    public SettingsTests(AppFixture app) => _app = app;

    [Fact]
    public async Task PingAnswersServerTime()
    {
        var text = await _app.Client.GetStringAsync("/api/ping");
        // The body is a JSON date, so it is read with the same serializer, and it must be within a
        // minute of now.
        var time = Newtonsoft.Json.JsonConvert.DeserializeObject<DateTimeOffset>(text);
        Assert.True(DateTimeOffset.UtcNow - time < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task SettingsCarryTheEditorTypingsAndDeleteFlags()
    {
        var settings = JObject.Parse(await _app.Client.GetStringAsync("/api/settings/get"));
        Assert.Contains("interface Array<T>", (string)settings["javaScriptTypes"]!);
        Assert.Contains("interface Context", (string)settings["queryTypes"]!);
        Assert.Contains("declare function createTopic", (string)settings["scriptTypes"]!);
        // Topic deletion is off in the default settings. The controller below is built with
        // ALLOW_SCHEMA_DELETE set to show that a setting turns its flag on.
        Assert.False((bool)settings["allowTopicDelete"]!);
        Assert.Equal("api/topic/publish", (string)settings["urls"]!["publishToTopic"]!);

        var allowed = _app.Controller<SettingsController>(AppFixture.Settings("ALLOW_SCHEMA_DELETE", "true")).GetSystemSettings();
        Assert.True(allowed.AllowSchemaDelete);
    }

    [Fact]
    public async Task RemoteFilesFallBackWhenTheirHostIsUnset()
    {
        var version = await _app.PostAsync("/api/settings/version", new { });
        // With the host unset, the version answer is a fixed fallback string instead of an error.
        Assert.Equal("1.0.0.0", (string)version["version"]!);
        var info = await _app.PostAsync("/api/settings/info", new { });
        // With the host unset, every info property is present but null.
        Assert.All(info.Properties(), p => Assert.Equal(JTokenType.Null, p.Value.Type));
    }

    [Fact]
    public async Task TokenRequestsAreRefusedWithoutALicenceServer()
    {
        foreach (var route in new[] { "/api/account/apptoken", "/api/account/refreshtoken" })
        {
            var refused = await _app.PostAsync(route, new { });
            // Both token routes must answer in the body, with numeric status 2 and this message.
            Assert.Equal(2, (int)refused["status"]!);
            Assert.Equal("Invalid token.", (string)refused["message"]!);
        }
    }

    [Fact]
    public async Task LicensedRoutesRefuseMissingForeignAndMalformedTokens()
    {
        // The token is signed with a freshly generated key the server cannot know, while issuer,
        // audience, claim and expiry look valid, so only the signature check can refuse it.
        using var rsa = RSA.Create(2048);
        var foreign = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("VelrizaInc", "KafkaMagic",
            new[] { new System.Security.Claims.Claim("kafkamagic/lic", "true") }, expires: DateTime.UtcNow.AddHours(1),
            signingCredentials: new SigningCredentials(new RsaSecurityKey(rsa), SecurityAlgorithms.RsaSha256)));

        // Three tokens on three routes make nine requests. A null token sends no Authorization
        // header at all.
        foreach (var token in new[] { null, "not-a-jwt", foreign })
        foreach (var route in new[] { "/api/topic/publish", "/api/topic/create", "/api/script/start" })
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, route) { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            var response = await _app.Client.SendAsync(request);
            // A 401, rather than a 400 for the empty body, shows the token check runs first.
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }
    }
}
