/*
 * Exposes two POST endpoints that pass the posted token request on as JSON to an external account
 * service, one to issue an app token and one to refresh it. Both go through one shared helper,
 * which copies the caller's KafkaMagicVersion header when present. The helper then checks the
 * returned token with a public key and wraps the result in an OperationResponse. A non-200 reply
 * becomes a FAILED "Token not found." response, and any thrown exception becomes FAILED "Invalid
 * token."
 */
using KafkaMagic.Core.Types;
using KafkaMagic.Core.UiApi.Logic;
using KafkaMagic.Core.UiApi.Model;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace KafkaMagic.Core.UiApi.Controllers
{
    [Route("")]
    [ApiController]
    public class AccountController : ControllerBase
    {
        /// <summary>
        /// A new client is created from this factory on each call rather than held in a field.
        /// </summary>
        readonly IHttpClientFactory _httpFactory;

        public AccountController(IHttpClientFactory httpFactory)
        {
            _httpFactory = httpFactory;
        }

        [HttpPost]
        [Route("api/account/apptoken")]
        public async Task<OperationResponse<AppTokenResponse>> GetAppToken([FromBody] AppTokenRequest request)
        {
            return await RetrieveAppToken(request, "https://account.tokenservice.example/api/pro/app");
        }

        [HttpPost]
        [Route("api/account/refreshtoken")]
        public async Task<OperationResponse<AppTokenResponse>> RefreshAppToken([FromBody] AppTokenRequest request)
        {            
            return await RetrieveAppToken(request, "https://account.tokenservice.example/api/pro/refresh");
        }

        async Task<OperationResponse<AppTokenResponse>> RetrieveAppToken(AppTokenRequest request, string rqUrl)
        {
            try
            {
                HttpClient client = _httpFactory.CreateClient();

                var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

                // FirstOrDefault gives null when the header is missing, and the whitespace check
                // also stops blank values from being passed on.
                string kafkaMagicVersion = Request.Headers["KafkaMagicVersion"].FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(kafkaMagicVersion))
                {
                    content.Headers.Add("KafkaMagicVersion", kafkaMagicVersion);
                }

                using (var response = await client.PostAsync(rqUrl, content))
                {
                    // Only exactly 200 counts as success, so any other status, 2xx included, is
                    // reported as not found.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        return new OperationResponse<AppTokenResponse>
                        {
                            Status = OperationStatus.FAILED,
                            Message = "Token not found."
                        };
                    }

                    string responseBody = await response.Content.ReadAsStringAsync();

                    var apiResponse = JsonConvert.DeserializeObject<AccountServerAppTokenResponse>(responseBody);

                    // If the body deserializes to null, reading Token throws and the catch below
                    // answers instead.
                    AppTokenResponse appTokenInfo = FeatureBearerAuthorizationHandler.ValidateWithPublicKey(apiResponse.Token);

                    return new OperationResponse<AppTokenResponse>
                    {
                        Data = appTokenInfo
                    };
                }
            }
            catch
            {
                // Network, parsing and validation errors all end here with the same message.
                return new OperationResponse<AppTokenResponse>
                {
                    Status = OperationStatus.FAILED,
                    Message = "Invalid token."
                };
            }

        }
    }
}
