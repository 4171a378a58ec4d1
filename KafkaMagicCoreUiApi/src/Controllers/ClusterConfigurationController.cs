/*
 * Exposes HTTP POST endpoints that list, read, save, delete and test Kafka cluster connection
 * settings, each scoped to a store id taken from the caller's first identity. Reads go through the
 * config provider and then replace every stored secret with a fixed sentinel string, so a client
 * learns only whether a secret is set. When that client sends a configuration back for saving or
 * verification, any field still holding the sentinel is swapped for the stored value before the
 * provider or the management client sees it. This round trip depends on read, save and verify all
 * using the same sentinel and the same store id.
 */
using KafkaMagic.Core.Connector.Interfaces;
using KafkaMagic.Core.Types;
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.UiApi.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace KafkaMagic.Core.UiApi.Controllers
{
    [ApiController]
    [Route("")]
    public class ClusterConfigurationController : ControllerBase
    {
        private readonly IClusterConfigProvider _configProvider;
        private readonly IClusterManagementClient _mgmtClient;
        /// <summary>
        /// Recomputed on each access from the current request's user, falling back to an empty
        /// string when there is no identity or name; every provider call passes it as the store
        /// key.
        /// </summary>
        private string _storeId => User?.Identities?.FirstOrDefault()?.Name ?? "";

        /// <summary>
        /// The sentinel sent in place of real secrets; a secret equal to it is always treated as
        /// unchanged.
        /// </summary>
        private const string PASSWORD_REPLACEMENT = "~FE379C4082C6440D8E5F235E00F80D7~";

        public ClusterConfigurationController(IClusterConfigProvider configProvider, IClusterManagementClient mgmtClient)
        {
            _configProvider = configProvider;
            _mgmtClient = mgmtClient;
        }

        [HttpPost]
        [Route("api/clusterconfig/getlist")]
        public async Task<OperationResponse<IEnumerable<ObjectTreeNode>>> GetClusterConfigurationItems()
        {
            var items = await _configProvider.GetClusterConfigurationItemsAsync(_storeId);
            // Each item becomes a tree node whose Id and ClusterId are both the cluster id. When
            // the provider returns null, Data is null but the status is still Success.
            var list = items?.Select(i => new ObjectTreeNode() { Id = i.ClusterId, ClusterId = i.ClusterId, Label = i.ClusterName, Data = i, Type = "Cluster" }).ToList();

            return new OperationResponse<IEnumerable<ObjectTreeNode>>()
            { 
                Data = list, 
                Status = OperationStatus.Success 
            };
        }

        [HttpPost]
        [Route("api/clusterconfig/read")]
        public async Task<OperationResponse<KafkaClusterConfiguration>> ReadClusterConfiguration(ClusterConfigRequest request)
        {
            // Throws instead of returning an error response, unlike the missing-cluster case
            // below.
            if (string.IsNullOrWhiteSpace(request.ClusterId))
                throw new ArgumentNullException("ClusterId");

            var config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);

            if(config==null)
                return new OperationResponse<KafkaClusterConfiguration>()
                {
                    Errors = new List<string>() { "Cluster not found in the configuration store." },
                    Status = OperationStatus.Error
                };

            // Mutates the configuration object the provider returned, replacing its secrets with
            // the sentinel before it is sent.
            HidePasswords(config);

            return new OperationResponse<KafkaClusterConfiguration>()
            {
                Data = config,
                Status = OperationStatus.Success
            };
        }

        private void HidePasswords(KafkaClusterConfiguration config)
        {
            config.SslKeyPassword = HidePasswordInfo("Ssl Key Password", config.SslKeyPassword);
            config.SslKeystorePassword = HidePasswordInfo("Ssl Keystore Password", config.SslKeystorePassword);
            config.SaslPassword = HidePasswordInfo("Sasl Password", config.SaslPassword);
            if (config.SchemaRegistry != null)
                config.SchemaRegistry.SchemaRegistryBasicAuthUserInfo = HidePasswordInfo("Basic Auth User Info", config.SchemaRegistry.SchemaRegistryBasicAuthUserInfo);
        }

        /// <summary>
        /// A non-empty secret becomes the sentinel, and an empty or null one becomes null. For
        /// example, "secret" gives the sentinel and "" gives null.
        /// </summary>
        private string HidePasswordInfo(string fldName, string pwd)
        {
            if (!string.IsNullOrEmpty(pwd))
            {
                return PASSWORD_REPLACEMENT;
            }
            return null;
        }

        [HttpPost]
        [Route("api/clusterconfig/save")]
        public async Task<OperationResponse<KafkaClusterConfiguration>> SaveClusterConfiguration(ClusterConfigRequest request)
        {
            try
            { 
                // Every exception in this block, including these argument checks, is caught below
                // and turned into an Error response whose Message includes the exception text.
                if (request == null)
                    throw new ArgumentNullException("request");

                if (string.IsNullOrWhiteSpace(request.Configuration.ClusterName))
                    throw new ArgumentNullException("ClusterName");

                if (string.IsNullOrWhiteSpace(request.Configuration.BootstrapServers))
                    throw new ArgumentNullException("BootstrapServers");

                if (string.IsNullOrWhiteSpace(request.Configuration.ClusterId))
                    request.Configuration.ClusterId = Guid.NewGuid().ToString("N"); //create unique anonymous id

                //restore original passwords if changed are being hidden
                await RestorePasswordsAsync(request.Configuration);

                // This runs after RestorePasswordsAsync, so a secret the client left as the
                // sentinel is saved as its previously stored value.
                var savedConfig = await _configProvider.SaveConfigurationAsync(_storeId, request.Configuration);

                return new OperationResponse<KafkaClusterConfiguration>()
                {
                    Data = savedConfig,
                    Status = OperationStatus.Success
                };
            }
            catch(Exception ex)
            {
                return new OperationResponse<KafkaClusterConfiguration>()
                {
                    Status = OperationStatus.Error,
                    Message = "Error connecting to Kafka cluster. " + ex.Message
                };
            }
        }

        private async Task RestorePasswordsAsync(KafkaClusterConfiguration newConfig)
        {
            // Returns early when no field carries the sentinel, which skips the store read. For a
            // new configuration with freshly typed secrets, nothing is looked up.
            if (newConfig.SslKeyPassword != PASSWORD_REPLACEMENT && 
                newConfig.SslKeystorePassword != PASSWORD_REPLACEMENT && 
                newConfig.SaslPassword!=PASSWORD_REPLACEMENT && 
                (newConfig.SchemaRegistry == null || 
                 newConfig.SchemaRegistry.SchemaRegistryBasicAuthUserInfo != PASSWORD_REPLACEMENT)
                )
                return; //nothing to replace

            // Looks up the stored copy under the same store id and the cluster id the client sent
            // back.
            var oldConfig = await _configProvider.GetConfigurationAsync(_storeId, newConfig.ClusterId);
            
            newConfig.SslKeyPassword = RestorePasswordInfo(newConfig.SslKeyPassword, oldConfig.SslKeyPassword);
            newConfig.SslKeystorePassword = RestorePasswordInfo(newConfig.SslKeystorePassword, oldConfig.SslKeystorePassword);
            newConfig.SaslPassword = RestorePasswordInfo(newConfig.SaslPassword, oldConfig.SaslPassword);
            
            // The schema registry user info is restored only when both the new and stored
            // configurations have a registry section. Otherwise the field is kept as sent.
            if (newConfig.SchemaRegistry != null && oldConfig.SchemaRegistry!=null)
                newConfig.SchemaRegistry.SchemaRegistryBasicAuthUserInfo = RestorePasswordInfo(newConfig.SchemaRegistry.SchemaRegistryBasicAuthUserInfo, oldConfig.SchemaRegistry.SchemaRegistryBasicAuthUserInfo);
        }

        private string RestorePasswordInfo(string newPwd, string oldPwd)
        {
            // For example, ("sentinel", "abc") returns "abc", and ("xyz", "abc") returns "xyz", so
            // a newly typed secret replaces the stored one.
            return newPwd == PASSWORD_REPLACEMENT ? oldPwd : newPwd;
        }

        [HttpPost]
        [Route("api/clusterconfig/delete")]
        public async Task<OperationResponse<bool>> DeleteClusterConfiguration(ClusterConfigRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.ClusterId))
                throw new ArgumentNullException("ClusterId");

            // The provider's boolean is passed through as Data, and the status is Success whether
            // or not anything was deleted.
            var deleted = await _configProvider.DeleteConfigurationAsync(_storeId, request.ClusterId);

            return new OperationResponse<bool>()
            { 
                Data = deleted,
                Status = OperationStatus.Success
            };
        }

        [HttpPost]
        [Route("api/clusterconfig/verify")]
        public async Task<OperationResponse<VerificationResult>> VerifyClusterConfiguration(ClusterConfigRequest request)
        {
            // A missing request or configuration yields an Error response rather than an
            // exception.
            if (request?.Configuration == null)
                return new OperationResponse<VerificationResult>()
                { 
                    Message = "Invalid request", 
                    Status = OperationStatus.Error 
                };

            var validations = new List<string>();

            if(string.IsNullOrWhiteSpace(request.Configuration.ClusterName))
                validations.Add("Cluster Name is required.");

            if (string.IsNullOrWhiteSpace(request.Configuration.BootstrapServers))
                validations.Add("BootstrapServers parameter is required.");

            VerificationResult result;
            // Any is checked first, so Aggregate never runs on an empty list. With both fields
            // missing, the message is "Cluster Name is required.\nBootstrapServers parameter is
            // required.". The outer status stays Success, and the failure is carried in
            // result.Result.
            if(validations.Any())
                result = new VerificationResult()
                { 
                    Result= OperationStatus.Error, 
                    Message = validations.Aggregate((r,n) => string.Format("{0}\n{1}", r , n))
                };
            else
            { 
                // Stored secrets are restored before the connection test, so an existing cluster
                // can be re-verified without the client re-entering its passwords.
                await RestorePasswordsAsync(request.Configuration);
                result = await _mgmtClient.VerifyClusterConnectionAsync(request.Configuration);
            }

            return new OperationResponse<VerificationResult>()
            { 
                Data = result,
                Status = OperationStatus.Success
            };
        }
    }
}
