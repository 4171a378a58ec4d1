/*
 * Publishes messages to a Kafka topic for the calling identity. It resolves that identity's
 * cluster configuration, converts the request's message data into messages, builds a
 * PublishRequest carrying schema and producer options, and hands both to the topic management
 * client. Every outcome is wrapped in an OperationResponse: a missing configuration or any thrown
 * exception becomes Error, and success returns true.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using KafkaMagic.Core.UiApi.Logic;
using KafkaMagic.Core.UiApi.Model;
using Microsoft.AspNetCore.Authorization;
using KafkaMagic.Core.Types.Query;
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types;
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.Connector.Interfaces;

namespace KafkaMagic.Core.UiApi.Controllers
{
    /// <summary>
    /// Publish messages to Kafka topic
    /// </summary>
    [ApiController]
    [Route("")]
    [Authorize(Policy = "FeatureBearer")]
    public class TopicPublishController : ControllerBase
    {
        private readonly IClusterConfigProvider _configProvider;
        private readonly ITopicManagementClient _publisher;
        private readonly JsonMessageConverter _jMsgConverter;
        /// <summary>
        /// Takes the name of the first identity, falling back to an empty string when the user, its
        /// identities or the name is null, so all such callers share the empty store id.
        /// </summary>
        private string _storeId => User?.Identities?.FirstOrDefault()?.Name ?? "";

        public TopicPublishController(
            IClusterConfigProvider configProvider,
            ITopicManagementClient publisher,
            JsonMessageConverter jMsgConverter)
        {
            _configProvider = configProvider;
            _publisher = publisher;
            _jMsgConverter = jMsgConverter;
        }

        /// <summary>
        /// Publish Message to Apache Kafka topic
        /// </summary>
        [HttpPost]
        [Route("api/topic/publish")]
        public async Task<OperationResponse<bool>> PublishToTopic(TopicPublishRequest request)
        {
            // The store id scopes the lookup, so clusters of one identity are not visible to
            // another.
            var config = await _configProvider.GetConfigurationAsync(_storeId, request.ClusterId);
            // A missing configuration is reported through Message, while exceptions below are
            // reported through Errors.
            if (config == null)
            {
                return new OperationResponse<bool>
                {
                    Status = OperationStatus.Error,
                    Message = "Cluster configuration was not found.",
                };
            }

            try
            {
                // Parsing sits inside the try so malformed message data comes back as an error
                // response instead of an exception.
                var messages = _jMsgConverter.ParseMessageData(request);

                // Any non-blank UseSchema turns schema use on, but only the exact strings
                // "SchemaSubject" or "SchemaId" pass a subject or an id. For example, UseSchema
                // "SchemaId" with SchemaId 5 gives UseSchema true, a null subject and id 5. Any
                // other string enables schema with neither. The strategy cast maps by numeric
                // value.
                var publishRequest = new PublishRequest
                {
                    ValidateOnly = request.ValidateOnly,
                    UseSchema = !string.IsNullOrWhiteSpace(request.UseSchema),
                    SchemaSubject = request.UseSchema == "SchemaSubject" ? request.SchemaSubject : null,
                    SchemaId = request.UseSchema == "SchemaId" ? request.SchemaId : default(int?),
                    SubjectNameStrategy = (SubjectNameStrategyEx)request.SubjectNameStrategy,

                    PartitionId = request.PartitionId,

                    ProducerCompressionLevel = request.ProducerCompressionLevel,
                    ProducerCompressionType = request.ProducerCompressionType,

                    Topic = request.Topic,
                };

                await _publisher.PublishMessagesAsync(config, publishRequest, messages);

                return new OperationResponse<bool>
                {
                    Status = OperationStatus.Success,
                    Data = true,
                };
            }
            catch (Exception ex)
            {
                // Only the innermost exception's message is returned; outer wrapper messages and
                // stack details are dropped.
                return new OperationResponse<bool>
                {
                    Status = OperationStatus.Error,
                    Errors = new System.Collections.Generic.List<string> { ex.GetBaseException().Message }
                };
            }
        }
    }
}
