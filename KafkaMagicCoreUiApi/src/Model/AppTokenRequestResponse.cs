using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace KafkaMagic.Core.UiApi.Model
{
    /// <summary>
    /// Token request class
    /// </summary>
    public class AppTokenRequest
    {
        /// <summary>
        /// FEATURE authorization data. 
        /// </summary>
        public string Token { get; set; }

   }

    /// <summary>
    /// Token response class
    /// </summary>
    public class AppTokenResponse
    {
        /// <summary>
        /// Token valid till. 
        /// </summary>
        public DateTimeOffset ValidDate { get; set; }

        /// <summary>
        /// FEATURE token passed with request. Return to restore token in session state after session termination. 
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// User identifier in AAD
        /// </summary>
        public string UserObjectId { get; set; }

        /// <summary>
        /// whether token is evaluation (rather than paid license)
        /// </summary>
        public bool Evaluation { get; set; }

        /// <summary>
        /// whether the license is valid
        /// </summary>
        public bool Licensed { get; set; }
    }

    /// <summary>
    /// Token from account server request DTO - for deserialization
    /// </summary>
    public class AccountServerAppTokenResponse
    {
        /// <summary>
        /// JWT token string
        /// </summary>
        [JsonProperty("t")]
        public string Token { get; set; }

    }

    /// <summary>
    /// Token from account server request DTO - serialization
    /// </summary>
    public class AccountServerAppTokenRequest
    {
        /// <summary>
        /// JWT token string. 
        /// </summary>
        public string Token { get; set; }
    }

   
}
