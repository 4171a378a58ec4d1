/*
 * Authorizes requests by checking a JWT from the Authorization header against a certificate built
 * into the code and a fixed issuer and audience. The constructor builds the validation parameters
 * once and hands them to FeatureBearerRequirement.IsTokenValid. That check succeeds only when the
 * token validates and carries an evaluation or license claim set to true. ValidateWithPublicKey
 * validates a token the same way on its own and turns its claims into an AppTokenResponse. It lets
 * validation exceptions propagate instead of returning false.
 */
using KafkaMagic.Core.UiApi.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;

namespace KafkaMagic.Core.UiApi.Logic
{
    /// <summary>
    /// authorizes requests carrying a bearer token with evaluation or license claims
    /// </summary>
    public class FeatureBearerAuthorizationHandler : AuthorizationHandler<FeatureBearerRequirement>
    {
        /// <summary>
        /// Gives access to the current request, so HandleRequirementAsync only works while an HTTP
        /// request is active.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly TokenValidationParameters _validationParameters;

        public FeatureBearerAuthorizationHandler(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
            // The parameters are built once per handler instance and reused for every
            // authorization check.
            _validationParameters = GetValidationParameters();
        }

        /// <summary>
        /// The signing key comes from the PEM certificate below, and signature, issuer, audience
        /// and lifetime are all validated. Because ClockSkew is zero, a token is rejected the
        /// moment its expiry passes, without the library's default tolerance.
        /// </summary>
        private static TokenValidationParameters GetValidationParameters()
        {
            // public certificate in PEM format
            string certificate =
@"-----BEGIN CERTIFICATE-----
MIIDFDCCAfygAwIBAgIQN4VtdJO94bxOh/FA343dBjANBgkqhkiG9w0BAQUFADAd
MRswGQYDVQQDDBJLYWZrYU1hZ2ljVG9rZW5EZXYwHhcNMTkxMDMxMDI0NjU0WhcN
MjkxMDMxMDI1NjU0WjAdMRswGQYDVQQDDBJLYWZrYU1hZ2ljVG9rZW5EZXYwggEi
MA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQDI/BIKhIm+bsb08cl8ajRVLNxF
SbGQsAsIVLmr13YStwIUafKkg+UHGtIko73fi4XTLA3GjM65TBS+aJl33vDlxlsp
vpJzVFK9bPzDuRdP6wxmkXbTpdzVrY3EMhR6tYFBiTsps/TbTTUVTm8Zinqu7Ykt
7TqIu0ZoI0R/SsETIMiDWbDnKgMRsWohG2pLIYY50Vjr5HwfHEZ9LlMCDEP+9OAw
3IgGvXUi+iYP9Z9KP+6WGWKoogcQS5TfRRgSnKAUjMlpAaL60fg6tYr6Tz/EHfJv
HM4XP9SoqQnpTp1qrpAcuWYFiDpod995hQvcRWwfWCl5dBQp16y+ZCl3w+q9AgMB
AAGjUDBOMA4GA1UdDwEB/wQEAwIFoDAdBgNVHSUEFjAUBggrBgEFBQcDAgYIKwYB
BQUHAwEwHQYDVR0OBBYEFAgftwuhxG8F1D27Z/p97l2Eqx9FMA0GCSqGSIb3DQEB
BQUAA4IBAQBKyNtXc7RwL3Zew4SEk4ZeNhGCciJHORVOtynsQ/EIi5kBGg2/ROeX
s2wrgHhy+AwqnwHAO8jDCCIxgGnYgiG1o3rjvODh3Vc0njaRTR0nn3iqHVpgBMIk
leqQnCqZftpVrL7s+Lti5yn+z2PPKH9Q0BP++iSiGyMbjM0SfR6MVkaUzDul12CE
IIGXWUmUXFMGuyjrXN19yMTSwHO+LdNcRyjsFcR1LfzKVPrtjNlu/T7WA3O+xAYG
6nmcxNFSWybFvegqFlGgPMnCQxlFE43P51RoqBby9e/j1/1WTqOXVEFMI9cZw1/B
5Xs1GCi4/F1ofHHZhBFIkQ1MWnCuT4cf
-----END CERTIFICATE-----";
            // The PEM text is passed as bytes to X509Certificate2, and the security key wraps that
            // certificate's public key for signature checks.
            var bytes = Encoding.UTF8.GetBytes(certificate);
            var key = new X509SecurityKey(new System.Security.Cryptography.X509Certificates.X509Certificate2(bytes));
            return new TokenValidationParameters()
            {
                ValidIssuer = "VelrizaInc",
                ValidAudiences = new[] { "KafkaMagic" },
                IssuerSigningKeys = new[] { key },
                ValidateLifetime = true,
                ValidateIssuer = true,
                ValidateAudience = true,
                ClockSkew = TimeSpan.Zero
            };
        }

        /// <summary>
        /// These are the claim types read from the token, and each one grants access only when its
        /// value is the string true.
        /// </summary>
        public const string EvaluationClaimName = "kafkamagic/ev";
        public const string LicensedClaimName = "kafkamagic/lic";

        /// <summary>
        /// validates the token and extracts its evaluation and license claims
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static AppTokenResponse ValidateWithPublicKey(string token)
        {
            // The parameters are rebuilt on every call because this static method cannot reach the
            // instance field.
            var validationParameters = GetValidationParameters();

            var handler = new JwtSecurityTokenHandler();

            // This throws if the signature, issuer, audience or lifetime check fails, and there is
            // no catch here, so the caller receives the exception.
            var claimsPrincipal = handler.ValidateToken(token, validationParameters, out var securityToken);

            var evaluationDate = claimsPrincipal.Claims.FirstOrDefault(c => c.Type == EvaluationClaimName)?.Value;
            // Any letter case counts, so TRUE or True also set the flag. A missing claim gives
            // null, and the flag stays false.
            var evaluation = "true".Equals(evaluationDate, StringComparison.OrdinalIgnoreCase);
            var licensedDate = claimsPrincipal.Claims.FirstOrDefault(c => c.Type == LicensedClaimName)?.Value;
            var licensed = "true".Equals(licensedDate, StringComparison.OrdinalIgnoreCase);
            // ValidDate is the token's expiry time, and UserObjectId is the name identifier claim,
            // or null when that claim is absent.
            return new AppTokenResponse()
            {
                ValidDate = securityToken.ValidTo,
                Token = token,
                UserObjectId = claimsPrincipal.Claims.FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier)?.Value,
                Evaluation = evaluation,
                Licensed = licensed
            };
        }

        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, FeatureBearerRequirement requirement)
        {
            // A missing header converts to null, so the check below also covers requests without
            // an Authorization header.
            string authorizationHeader = _httpContextAccessor.HttpContext.Request.Headers["Authorization"];

            if (authorizationHeader != null && authorizationHeader.Contains("Bearer"))
            {
                // This strips the prefix together with its trailing space, so "Bearer abc" becomes
                // "abc".
                var token = authorizationHeader.Replace("Bearer ", string.Empty);

                // Succeed is only called for a valid token. Otherwise the handler leaves the
                // requirement unmet, and other handlers or the default failure decide.
                if (requirement.IsTokenValid(token, _validationParameters))
                {
                    context.Succeed(requirement);
                }
            }

            // All the work is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// requires a valid token with an evaluation or license claim
    /// </summary>
    public class FeatureBearerRequirement : IAuthorizationRequirement
    {
        /// <summary>
        /// true if the token validates and carries an evaluation or license claim
        /// </summary>
        /// <param name="token"></param>
        /// <param name="validationParameters"></param>
        /// <returns></returns>
        public bool IsTokenValid(string token, TokenValidationParameters validationParameters)
        {
            // Any exception from validation or from the cast is caught and reported as false, so
            // an expired or malformed token never throws from here.
            try
            {
                JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
                var claimsPrincipal = handler.ValidateToken(token, validationParameters, out var securityToken);
                // The cast expects the JWT handler to return a JwtSecurityToken, which lets the
                // claims be read straight from the token.
                var jwtToken = (JwtSecurityToken)securityToken;
                // verifying signature with public key and looking at the un-encrypted segments.  Verify that custom claims are there
                string evaluation = jwtToken.Claims.FirstOrDefault(c => c.Type == FeatureBearerAuthorizationHandler.EvaluationClaimName)?.Value;
                string licensed = jwtToken.Claims.FirstOrDefault(c => c.Type == FeatureBearerAuthorizationHandler.LicensedClaimName)?.Value;
                // Unlike ValidateWithPublicKey, this comparison is case sensitive, so only
                // lowercase true passes.
                return evaluation == "true" || licensed == "true";
            }
            catch
            {
                return false;
            }
        }
    }
}
