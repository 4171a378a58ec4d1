/*
 * Exposes Schema Registry operations as HTTP POST actions, each taking a SchemaMetadataRequest
 * body and returning an OperationResponse wrapper. Every action follows one path: check the
 * required request fields, look the cluster up through _configProvider with the shared _storeId,
 * stop with a fixed failure if no configuration comes back, then pass config.SchemaRegistry and
 * request fields to a single _mgmtClient call and wrap its result. The controller keeps no state
 * between requests beyond the injected services and the store id, so actions can be called in any
 * order. Registering and both deletes carry the FeatureBearer authorization policy, while the
 * list, read, validate and compatibility actions carry no Authorize attribute in this class.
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
/// Schema registry endpoints. Every action resolves the cluster first and uses its SchemaRegistry
/// settings. Failures come back as Status Failed with the base exception's message, never as thrown
/// errors.
/// </summary>
[Route("")]
[ApiController]
public class SchemaManagementController : ControllerBase
{
    /// <summary>
    /// Source of per-cluster configuration; only the SchemaRegistry part of the object it returns
    /// is read anywhere below.
    /// </summary>
    private readonly IClusterConfigProvider _configProvider;
    /// <summary>
    /// Performs all registry work; each action makes exactly one call on it, and only after the
    /// cluster configuration has been found.
    /// </summary>
    private readonly IClusterManagementClient _mgmtClient;
    private readonly IConfiguration _config;
    private readonly string _storeId;

    /// <summary>
    /// All three services arrive through dependency injection and are stored without checks.
    /// </summary>
    public SchemaManagementController(IClusterConfigProvider configProvider, IClusterManagementClient mgmtClient, IConfiguration config)
    {
        _configProvider = configProvider;
        _mgmtClient = mgmtClient;
        // Every config lookup in this controller passes this empty store id.
        _storeId = "";
        _config = config;
    }

    /// <summary>
    /// Returns subject names sorted in ascending ordinal-insensitive default string order, each
    /// wrapped with no Version set.
    /// </summary>
    [HttpPost]
    [Route("api/cluster/schemas")]
    public async Task<OperationResponse<List<SchemaMetadataResponse>>> ListSchemaSubjects(SchemaMetadataRequest request)
    {
        // The try also covers the validation throws, so a missing ClusterId becomes a Failed
        // response carrying the ArgumentNullException message, which names the parameter, instead
        // of an HTTP error status.
        try
        {
            // IsNullOrWhiteSpace treats whitespace as missing, so a ClusterId of "  " fails
            // exactly like null or "".
            if(string.IsNullOrWhiteSpace(request.ClusterId))
            { throw new ArgumentNullException("ClusterId"); }
            
            // This repeats the ClusterId check. Subject is not required for listing.
            if (string.IsNullOrWhiteSpace(request.ClusterId))
            { throw new ArgumentNullException("ClusterId"); }

            // A null result means no configuration is stored for this cluster id under the empty
            // store id; that case is handled next.
            var config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);

            // Returning here skips the registry call entirely; Errors holds one fixed message and
            // Data is left at its default.
            if (config == null)
            {
                return new OperationResponse<List<SchemaMetadataResponse>>()
                {
                    Status = OperationStatus.Failed,
                    Errors = new List<string> { "Cluster not found in the configuration store." }
                };
            }

            // Only the cluster's SchemaRegistry settings are passed, so the client lists every
            // subject with no filter applied.
            var list = await _mgmtClient.GetAllSchemaSubjectsAsync(config.SchemaRegistry);
            // Each name becomes one entry with only Subject set; duplicates are kept, and an empty
            // list still yields Success with empty Data. Example: "orders-value", "audit-key" come
            // back as "audit-key", "orders-value".
            return new OperationResponse<List<SchemaMetadataResponse>>()
            {
                Status = OperationStatus.Success,
                Data = list.Select(s => new SchemaMetadataResponse { Subject = s })
                    .OrderBy(s => s.Subject).ToList()
            };
        }
        catch (Exception ex)
        {
            // GetBaseException follows InnerException down to the innermost cause, so when a
            // registry error is wrapped, the caller sees the inner message rather than the
            // wrapper's.
            return new OperationResponse<List<SchemaMetadataResponse>>()
            {
                Status = OperationStatus.Failed,
                Errors = new List<string> { ex.GetBaseException().Message }
            };
        }
    }

    /// <summary>
    /// Versions are returned newest first; for example, registry versions 1, 2, 3 come back as 3,
    /// 2, 1.
    /// </summary>
    [HttpPost]
    [Route("api/cluster/schema/versions")]
    public async Task<OperationResponse<List<SchemaMetadataResponse>>> ListSchemaSubjectVersions(SchemaMetadataRequest request)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.ClusterId))
            { throw new ArgumentNullException("ClusterId"); }

            // Versions belong to one subject, so Subject is required here; whitespace-only counts
            // as missing.
            if (string.IsNullOrWhiteSpace(request.Subject))
            { throw new ArgumentNullException("Subject"); }

            var config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);

            // Same early exit as the other actions: no registry call, one fixed error message.
            if (config == null)
            {
                return new OperationResponse<List<SchemaMetadataResponse>>()
                {
                    Status = OperationStatus.Failed,
                    Errors = new List<string> { "Cluster not found in the configuration store." }
                };
            }

            // The returned version numbers are copied as-is; there is no range or duplicate check.
            var list = await _mgmtClient.GetSchemaSubjectVersionsAsync(config.SchemaRegistry, request.Subject);
            // Subject is copied onto every entry so each item identifies its subject on its own;
            // an empty version list gives Success with empty Data.
            return new OperationResponse<List<SchemaMetadataResponse>>()
            {
                Status = OperationStatus.Success,
                Data = list.Select(v => new SchemaMetadataResponse { Subject = request.Subject, Version = v })
                .OrderByDescending(s => s.Version).ToList()
            };
        }
        catch (Exception ex)
        {
            // Any client failure, including one for an unknown subject, arrives here and is
            // reported through the innermost exception's message.
            return new OperationResponse<List<SchemaMetadataResponse>>()
            {
                Status = OperationStatus.Failed,
                Errors = new List<string> { ex.GetBaseException().Message }
            };
        }
    }

    /// <summary>
    /// A null result from the client is turned into a "Schema not found." failure rather than a
    /// success with empty data.
    /// </summary>
    [HttpPost]
    [Route("api/cluster/schema/data")]
    public async Task<OperationResponse<SchemaDataResponse>> GetSchemaData(SchemaMetadataRequest request)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.ClusterId))
            { throw new ArgumentNullException("ClusterId"); }

            // A whitespace-only Subject is rejected before any configuration lookup happens.
            if (string.IsNullOrWhiteSpace(request.Subject))
            { throw new ArgumentNullException("Subject"); }

            var config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);

            if (config == null)
            {
                return new OperationResponse<SchemaDataResponse>()
                {
                    Status = OperationStatus.Failed,
                    Errors = new List<string> { "Cluster not found in the configuration store." }
                };
            }

            // request.Version is passed through unchecked, so which version is returned when it is
            // unset depends on the client.
            var schemaData = await _mgmtClient.GetSchemaDataAsync(config.SchemaRegistry, request.Subject, request.Version);
            // Only null counts as absent; a non-null object is passed through as Success
            // regardless of its contents.
            if (schemaData == null)
            {
                return new OperationResponse<SchemaDataResponse>()
                {
                    Status = OperationStatus.Failed,
                    Errors = new List<string> { "Schema not found." }
                };
            }

            // The client's object becomes Data without reshaping.
            return new OperationResponse<SchemaDataResponse>()
            {
                Status = OperationStatus.Success,
                Data = schemaData
            };
        }
        catch (Exception ex)
        {
            // An exception thrown while fetching lands here, so a caller gets Failed either for a
            // null result or for an error, told apart only by the message text.
            return new OperationResponse<SchemaDataResponse>()
            {
                Status = OperationStatus.Failed,
                Errors = new List<string> { ex.GetBaseException().Message }
            };
        }
    }

    /// <summary>
    /// Data carries the validation outcome. Status Success only means the check ran, so a schema
    /// that fails validation still returns Success with Data false.
    /// </summary>
    [HttpPost]
    [Route("api/cluster/schema/validate")]
    public async Task<OperationResponse<bool>> ValidateSchema(SchemaMetadataRequest request)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.ClusterId))
            { throw new ArgumentNullException("ClusterId"); }

            // Subject is required even though the outcome is a yes-or-no flag, because it is
            // forwarded to the client with the schema.
            if (string.IsNullOrWhiteSpace(request.Subject))
            { throw new ArgumentNullException("Subject"); }

            var config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);

            if (config == null)
            {
                return new OperationResponse<bool>()
                {
                    Status = OperationStatus.Failed,
                    Errors = new List<string> { "Cluster not found in the configuration store." }
                };
            }

            // Schema and SchemaType are not checked here before being passed on.
            var result = await _mgmtClient.ValidateSchema(config.SchemaRegistry, 
                request.Subject, request.Schema, request.SchemaType);

            // Status and Data answer different questions: Success means the call completed, Data
            // is the verdict.
            return new OperationResponse<bool>()
            {
                Status = OperationStatus.Success,
                Data = result
            };
        }
        catch (Exception ex)
        {
            // Reaching this catch means the check could not run, which is distinct from a schema
            // that ran and came back false.
            return new OperationResponse<bool>()
            {
                Status = OperationStatus.Failed,
                Errors = new List<string> { ex.GetBaseException().Message }
            };
        }
    }
        
    /// <summary>
    /// Registers a schema under a subject and returns the int the client yields. Unlike topic
    /// creation, none of the local JSON, Avro or existing-subject checks run first.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "FeatureBearer")]
    [Route("api/cluster/schema/create")]
    public async Task<OperationResponse<int>> RegisterSchema(SchemaMetadataRequest request)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.ClusterId))
            { throw new ArgumentNullException("ClusterId"); }

            // Subject is required so the registration has a target; whitespace-only is rejected.
            if (string.IsNullOrWhiteSpace(request.Subject))
            { throw new ArgumentNullException("Subject"); }

            var config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);

            if (config == null)
            {
                return new OperationResponse<int>()
                {
                    Status = OperationStatus.Failed,
                    Errors = new List<string> { "Cluster not found in the configuration store." }
                };
            }

            // Schema, SchemaType and Compatibility are forwarded unchanged, and the int the client
            // returns becomes Data.
            var result = await _mgmtClient.CreateSchemaAsync(config.SchemaRegistry, request.Subject, 
                request.Schema, request.SchemaType, request.Compatibility);

            return new OperationResponse<int>()
            {
                Status = OperationStatus.Success,
                Data = result
            };
        }
        catch (Exception ex)
        {
            // Registration errors from the client surface here as Failed with the innermost
            // message; nothing is retried.
            return new OperationResponse<int>()
            {
                Status = OperationStatus.Failed,
                Errors = new List<string> { ex.GetBaseException().Message }
            };
        }
    }

    /// <summary>
    /// Reports the registry-wide compatibility level. Subject is ignored, and null is passed so the
    /// global setting is read.
    /// </summary>
    [HttpPost]
    [Route("api/cluster/schema/getcompatibility")]
    public async Task<OperationResponse<string>> GetGlobalCompatibility(SchemaMetadataRequest request)
    {
        try
        {
            // Only ClusterId is required; a Subject present in the request is never read.
            if (string.IsNullOrWhiteSpace(request.ClusterId))
            { throw new ArgumentNullException("ClusterId"); }

            var config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);

            if (config == null)
            {
                return new OperationResponse<string>()
                {
                    Status = OperationStatus.Failed,
                    Errors = new List<string> { "Cluster not found in the configuration store." }
                };
            }

            var result = await _mgmtClient.GetSchemaCompatibilityAsync(config.SchemaRegistry, null);

            // The level is returned as its ToString text.
            return new OperationResponse<string>()
            {
                Status = OperationStatus.Success,
                Data = result.ToString()
            };
        }
        catch (Exception ex)
        {
            // Any error reading the level, including a failed registry call, is reported as Failed
            // with the innermost message.
            return new OperationResponse<string>()
            {
                Status = OperationStatus.Failed,
                Errors = new List<string> { ex.GetBaseException().Message }
            };
        }
    }

    /// <summary>
    /// Permanently deletes a subject through the client and returns the list of ints it reports.
    /// There is no configuration switch here, unlike topic deletion.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "FeatureBearer")]
    [Route("api/cluster/schema/delete")]
    public async Task<OperationResponse<List<int>>> DeleteSchemaPermanent(SchemaMetadataRequest request)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.ClusterId))
            { throw new ArgumentNullException("ClusterId"); }

            // Deleting without a subject is refused here, before any cluster lookup.
            if (string.IsNullOrWhiteSpace(request.Subject))
            { throw new ArgumentNullException("Subject"); }

            var config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);

            if (config == null)
            {
                return new OperationResponse<List<int>>()
                {
                    Status = OperationStatus.Failed,
                    Errors = new List<string> { "Cluster not found in the configuration store." }
                };
            }

            // Only the subject name is passed, with no version, so the call targets the whole
            // subject.
            var result = await _mgmtClient.DeleteSchemaPermanent(config.SchemaRegistry, request.Subject);

            // The client's list is returned unchanged; an empty list still counts as Success.
            return new OperationResponse<List<int>>()
            {
                Status = OperationStatus.Success,
                Data = result
            };
        }
        catch (Exception ex)
        {
            // A client exception means nothing is reported as deleted; the caller gets only the
            // innermost message.
            return new OperationResponse<List<int>>()
            {
                Status = OperationStatus.Failed,
                Errors = new List<string> { ex.GetBaseException().Message }
            };
        }
    }

    /// <summary>
    /// Deletes one version of a subject. request.Version is passed without validation, so its
    /// meaning when unset is left to the client.
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "FeatureBearer")]
    [Route("api/cluster/schema/deleteversion")]
    public async Task<OperationResponse<List<int>>> DeleteSchemaVersion(SchemaMetadataRequest request)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.ClusterId))
            { throw new ArgumentNullException("ClusterId"); }

            // The subject is required, but request.Version is not checked at all.
            if (string.IsNullOrWhiteSpace(request.Subject))
            { throw new ArgumentNullException("Subject"); }

            var config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);

            if (config == null)
            {
                return new OperationResponse<List<int>>()
                {
                    Status = OperationStatus.Failed,
                    Errors = new List<string> { "Cluster not found in the configuration store." }
                };
            }

            // Subject and Version are forwarded together, so the same Version value can select
            // different versions under different subjects.
            var result = await _mgmtClient.DeleteSchemaVersion(config.SchemaRegistry, request.Subject, request.Version);

            // The client's int list becomes Data unchanged; an empty list is still Success.
            return new OperationResponse<List<int>>()
            {
                Status = OperationStatus.Success,
                Data = result
            };
        }
        catch (Exception ex)
        {
            // Any client exception for this version delete is reported through the innermost
            // message with Status Failed.
            return new OperationResponse<List<int>>()
            {
                Status = OperationStatus.Failed,
                Errors = new List<string> { ex.GetBaseException().Message }
            };
        }
    }
}
