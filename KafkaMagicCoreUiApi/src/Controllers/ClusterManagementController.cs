/*
 * Exposes Kafka cluster management over HTTP POST: it reads cluster metadata, creates a topic
 * (optionally registering a schema with it) and deletes a topic. Each action looks up the
 * cluster's configuration by id through the config provider and then calls the management client.
 * Thrown exceptions are caught and returned as an OperationResponse with Failed status and error
 * messages, not as HTTP error codes. After creating or deleting a topic, the action polls cluster
 * metadata until the change shows up or the retries run out. Deletion only runs when the
 * ALLOW_TOPIC_DELETE setting parses as true.
 */
using KafkaMagic.Core.Connector.Interfaces;
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.Types;
using KafkaMagic.Core.UiApi.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Confluent.SchemaRegistry;
using Newtonsoft.Json.Linq;
using Avro;
using KafkaMagic.Core.Types.Cluster;

namespace KafkaMagic.Core.UiApi.Controllers;

/// <summary>
/// The empty controller route means each action's own Route attribute is its full path, and
/// [ApiController] binds each complex request parameter from the body.
/// </summary>
[Route("")]
[ApiController]
public class ClusterManagementController : ControllerBase
{
    private readonly IClusterConfigProvider _configProvider;
    private readonly IClusterManagementClient _mgmtClient;
    private readonly IConfiguration _config;
    /// <summary>
    /// Set once in the constructor and passed as the store id on every configuration lookup in this
    /// controller.
    /// </summary>
    private readonly string _storeId;

    public ClusterManagementController(IClusterConfigProvider configProvider, IClusterManagementClient mgmtClient, IConfiguration config)
    {
        _configProvider = configProvider;
        _mgmtClient = mgmtClient;
        _storeId = "";
        _config = config;
    }

    [HttpPost]
    [Route("api/cluster/metadata")]
    public async Task<OperationResponse<ClusterMetadata>> GetClusterMetadata(ClusterConfigRequest request)
    {
        try
        {
            // Thrown rather than returned so the catch block below builds the Failed response,
            // with the parameter name in the message.
            if(string.IsNullOrWhiteSpace(request.ClusterId))
            { throw new ArgumentNullException("ClusterId"); }

            KafkaClusterConfiguration config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);

            // A null configuration means the cluster id is unknown to the store; this case is
            // reported without going through the exception path.
            if (config == null)
            {
                return new OperationResponse<ClusterMetadata>()
                {
                    Status = OperationStatus.Failed,
                    Errors = new List<string> { "Cluster not found in the configuration store." }
                };
            }

            var metaData = await _mgmtClient.GetClusterMetadataAsync(config);

            return new OperationResponse<ClusterMetadata>()
            {
                Data = metaData,
                Status = OperationStatus.Success
            };
        }
        catch (Exception ex)
        {
            // GetBaseException reports the innermost exception's message, so a wrapped client
            // error shows its root cause.
            return new OperationResponse<ClusterMetadata>()
            {
                Status = OperationStatus.Failed,
                Errors = new List<string> { ex.GetBaseException().Message }
            };
        }
    }

    /// <summary>
    /// Creation and deletion require the FeatureBearer policy, while the metadata action carries no
    /// such attribute.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "FeatureBearer")]
    [Route("api/topic/create")]
    public async Task<OperationResponse<bool>> CreateTopic(TopicManageRequest request)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.ClusterId))
            { throw new ArgumentNullException("ClusterId"); }

            if (string.IsNullOrWhiteSpace(request.Topic))
            { throw new ArgumentNullException("Topic"); }

            KafkaClusterConfiguration config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);

            if (config == null)
            {
                return new OperationResponse<bool>()
                {
                    Status = OperationStatus.Failed,
                    Errors = new List<string> { "Cluster not found in the configuration store." }
                };
            }

            // Schema checks run before any call to the cluster or registry that changes state, so
            // invalid schema input returns with nothing created.
            if (request.RegisterNewSchema)
            {
                var errors = await ValidateSchema(request, config);
                if (errors.Any())
                {
                    return new OperationResponse<bool>()
                    {
                        Status = OperationStatus.Failed,
                        Errors = errors
                    };
                }
            }            

            // A validate-only creation is passed as true in the same position that the later call
            // fills from request.ValidateOnly. With RegisterNewSchema set, a topic the broker
            // would reject throws here and the schema is never registered.
            if (request.ValidateOnly || request.RegisterNewSchema)
            {
                await _mgmtClient.CreateTopicAsync(config, request.Topic, request.NumPartitions, request.ReplicationFactor, true);
            }

            if (!request.ValidateOnly)
            {
                if (request.RegisterNewSchema)
                {
                    // The schema is registered before the topic is created; a failure in the later
                    // topic creation does not undo this registration.
                    await _mgmtClient.CreateSchemaAsync(config.SchemaRegistry,
                    request.Subject, request.Schema, request.SchemaType, request.Compatibility);
                }

                // Inside this branch request.ValidateOnly is always false, so this is the real
                // creation.
                await _mgmtClient.CreateTopicAsync(config, request.Topic, request.NumPartitions, request.ReplicationFactor, request.ValidateOnly);
                //It may take a while for Kafka Cluster to fetch the newly created topic details.
                for (int i = 0; i < 20; i++)
                {
                    // Polls up to 20 times, 2 seconds apart (about 40 seconds at most). Success is
                    // returned whether or not the topic has appeared by then.
                    var metaData = await _mgmtClient.GetClusterMetadataAsync(config);
                    if(metaData.Topics.Any(t => t.Topic == request.Topic))
                    {
                        break;
                    }
                    await Task.Delay(2000);
                }
            }           

            return new OperationResponse<bool>()
            {
                Data = true,
                Status = OperationStatus.Success
            };
        }
        catch (Exception ex)
        {
            // Unlike the other actions this reports ex.Message, so a wrapped exception shows the
            // outer message.
            return new OperationResponse<bool>()
            {
                Status = OperationStatus.Failed,
                Errors = new List<string> { ex.Message }
            };
        }
    }

    /// <summary>
    /// Returns an empty list when the schema request is acceptable. Checks run in stages and stop
    /// at the first failing stage: required fields, JSON syntax, Avro parsing, then whether the
    /// subject already exists in the registry.
    /// </summary>
    private async Task<List<string>> ValidateSchema(TopicManageRequest request, KafkaClusterConfiguration config)
    {
        var errMsg = new List<string>();

        if (string.IsNullOrWhiteSpace(request.Schema))
        {
            errMsg.Add("Schema is required");
        }
        if (string.IsNullOrWhiteSpace(request.Subject))
        {
            errMsg.Add("Subject is required");
        }
        if (string.IsNullOrWhiteSpace(request.SchemaType))
        {
            errMsg.Add("Schema Type is required");
        }
        if (string.IsNullOrWhiteSpace(request.Compatibility))
        {
            errMsg.Add("Compatibility level is required");
        }
        if (errMsg.Any())
        {
            return errMsg;
        }

        try
        {
            // JObject.Parse requires a JSON object at the top level, so a schema written as a bare
            // JSON string or array fails here.
            JObject.Parse(request.Schema);            
        }
        catch (Exception ex1)
        {
            errMsg.Add("Schema is not a valid Json. " + ex1.Message);
            return errMsg;
        }

        // The comparison is exact and case-sensitive, so other schema types skip Avro parsing and
        // only get the JSON check.
        if(request.SchemaType == "Avro")
        {
            try
            {
                Avro.Schema.Parse(request.Schema);
            }
            catch (Exception ex)
            {
                errMsg.Add("Can't parse Avro schema. " + ex.Message);
                return errMsg;
            }
        }

        try
        {            
            RegisteredSchema schema = await _mgmtClient.GetSchemaAsync(config.SchemaRegistry, request.Subject, null);

            // Any non-blank schema string under the subject counts as a conflict; a null result
            // passes.
            if(!string.IsNullOrWhiteSpace(schema?.SchemaString))
            {
                errMsg.Add($"Schema with subject '{request.Subject}' already exists.");
            }
        }
        catch(SchemaRegistryException ex1)
        {
            // Registry errors with code 40401 are ignored, so the subject counts as available; any
            // other registry error is reported.
            if(ex1.ErrorCode != 40401)
            {
                errMsg.Add(ex1.Message);
            }        
        }
        catch(Exception ex2)
        {
            errMsg.Add(ex2.Message);
        }

        return errMsg;
    }

    [HttpPost]
    [Authorize(Policy = "FeatureBearer")]
    [Route("api/topic/delete")]
    public async Task<OperationResponse<bool>> DeleteTopic(TopicManageRequest request)
    {
        bool allowTopicDelete;
        // TryParse leaves the flag false when the setting is missing or not a boolean, so deletion
        // stays off unless it reads "true", in any letter case. This check sits outside the try
        // block and cannot throw.
        bool.TryParse(_config["ALLOW_TOPIC_DELETE"], out allowTopicDelete);
        if(!allowTopicDelete)
        {
            return new OperationResponse<bool>()
            {
                Status = OperationStatus.Failed,
                Errors = new List<string> { "Topic deletion is disabled in app configuration." }
            };
        }

        try
        {
            if (string.IsNullOrWhiteSpace(request.ClusterId))
            { throw new ArgumentNullException("ClusterId"); }

            if (string.IsNullOrWhiteSpace(request.Topic))
            { throw new ArgumentNullException("Topic"); }

            KafkaClusterConfiguration config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);

            if (config == null)
            {
                return new OperationResponse<bool>()
                {
                    Status = OperationStatus.Failed,
                    Errors = new List<string> { "Cluster not found in the configuration store." }
                };
            }

            // The client's result is returned as Data after polling ends.
            bool res = await _mgmtClient.DeleteTopicAsync(config, request.Topic);

            // Wait until the topic is physically deleted
            for (int i = 0; i < 10; i++)
            {
                // Polls up to 10 times, 2 seconds apart (about 20 seconds at most), until the
                // topic drops out of metadata. Success is returned even if it is still listed.
                var metaData = await _mgmtClient.GetClusterMetadataAsync(config);
                if (!metaData.Topics.Any(t => t.Topic == request.Topic))
                {
                    break;
                }
                await Task.Delay(2000);
            }

            return new OperationResponse<bool>()
            {
                Data = res,
                Status = OperationStatus.Success
            };
        }
        catch (Exception ex)
        {
            return new OperationResponse<bool>()
            {
                Status = OperationStatus.Failed,
                Errors = new List<string> { ex.GetBaseException().Message }
            };
        }
    }
}
