/*
 * Sends schema registry REST requests over HttpClient for compatibility levels and subject
 * deletion. Every public method builds a relative path and goes through SendAsync. SendAsync
 * creates a client per request with the configured timeout, targets the first configured URL, sets
 * the registry media type and optional Basic credentials, and returns the body text. A failed
 * status becomes a SchemaRegistryException that carries the registry's own message and error_code
 * when the body is JSON, and the raw body and HTTP status otherwise.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Confluent.SchemaRegistry;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KafkaMagic.Core.Connector.SchemaClient
{
    /// <summary>
    /// Schema registry REST calls that the cached registry client does not offer: compatibility
    /// levels with the project's own enum, and version and permanent subject deletion.
    /// </summary>
    public class RestService
    {
        private readonly KafkaClusterSchemaRegistryConfiguration _config;

        public RestService(KafkaClusterSchemaRegistryConfiguration config)
        {
            _config = config;
        }

        public async Task SetCompatibilityAsync(string subject, SchemaCompatibility compatibility)
        {
            // A null subject sets the global level, because ConfigPath maps null to the bare
            // config path.
            var body = JsonConvert.SerializeObject(new CompatibilityRequest { CompatibilityLevel = compatibility });
            await SendAsync(HttpMethod.Put, ConfigPath(subject), body);
        }

        /// <summary>
        /// Throws SchemaRegistryException when the subject has no level of its own.
        /// </summary>
        public async Task<SchemaCompatibility> GetCompatibilityAsync(string subject)
            => JsonConvert.DeserializeObject<CompatibilityResponse>(await SendAsync(HttpMethod.Get, ConfigPath(subject))).CompatibilityLevel;

        public Task<SchemaCompatibility> GetGlobalCompatibilityAsync() => GetCompatibilityAsync(null);

        /// <summary>
        /// Deletes one version, the latest when none is given; returns the deleted version.
        /// </summary>
        public async Task<List<int>> DeleteSchemaVersion(string subject, int? version)
        {
            // A null version becomes the literal latest segment, so subject a/b with no version
            // gives subjects/a%2Fb/versions/latest. The response body is read as one integer and
            // wrapped in a one-item list.
            var deleted = await SendAsync(HttpMethod.Delete, $"subjects/{Uri.EscapeDataString(subject)}/versions/{version?.ToString() ?? "latest"}");
            return new List<int> { JsonConvert.DeserializeObject<int>(deleted) };
        }

        /// <summary>
        /// Deletes the subject (soft), then permanently; returns the deleted versions.
        /// </summary>
        public async Task<List<int>> DeleteSchemaPermanent(string subject)
        {
            var path = $"subjects/{Uri.EscapeDataString(subject)}";
            // The soft delete is sent first and supplies the returned versions, and the permanent
            // request's body is discarded. If the first call fails, SendAsync throws before the
            // second request is sent.
            var deleted = JsonConvert.DeserializeObject<List<int>>(await SendAsync(HttpMethod.Delete, path));
            await SendAsync(HttpMethod.Delete, path + "?permanent=true");
            return deleted;
        }

        private static string ConfigPath(string subject) => subject == null ? "config" : $"config/{Uri.EscapeDataString(subject)}";

        private async Task<string> SendAsync(HttpMethod method, string path, string body = null)
        {
            // Only the first entry of a comma-separated list is used, trimmed and without its
            // trailing slash; for example, " u1/, u2" gives u1.
            var baseUrl = _config.SchemaRegistryUrl.Split(',')[0].Trim().TrimEnd('/');
            // The timeout falls back to 30000 ms when the configuration leaves it null; the
            // client, request and response are disposed when the method returns.
            using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(_config.SchemaRegistryRequestTimeoutMs ?? 30000) };
            using var request = new HttpRequestMessage(method, $"{baseUrl}/{path}");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.schemaregistry.v1+json"));
            if (!string.IsNullOrEmpty(_config.SchemaRegistryBasicAuthUserInfo))
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_config.SchemaRegistryBasicAuthUserInfo)));
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, "application/vnd.schemaregistry.v1+json");

            using var response = await http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                string message = text;
                int errorCode = (int)response.StatusCode;
                // A 404 whose body is not JSON keeps its raw text as the message and 404 as the
                // error code. A JSON body that lacks either field falls back in the same way for
                // that field alone.
                try
                {
                    var error = JObject.Parse(text);
                    message = (string)error["message"] ?? text;
                    errorCode = (int?)error["error_code"] ?? errorCode;
                }
                catch (JsonReaderException) { }
                throw new SchemaRegistryException(message, response.StatusCode, errorCode);
            }
            return text;
        }
    }
}
