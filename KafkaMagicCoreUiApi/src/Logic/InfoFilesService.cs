/*
 * Downloads the text at a given URI with a client from the injected IHttpClientFactory and returns
 * the body as a string.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

#nullable enable
namespace KafkaMagic.Core.UiApi.Logic
{
    public class InfoFilesService
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public InfoFilesService(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public Task<string> GetFileContent(string uri)
        {
            // A fresh client is created on each call, so the timeout set below applies only to
            // this request.
            var client = _httpClientFactory.CreateClient();
            // default is 100 seconds
            client.Timeout = TimeSpan.FromSeconds(10);
            // A non-success status code or a timeout surfaces as an exception from the returned
            // task.
            return client.GetStringAsync(uri);
        }
    }
}
