/*
 * Publishes messages to Kafka topics, reads filtered messages back from per-partition offset
 * ranges, and copies single messages to a target cluster. GetTopicBoundariesAsync turns partition
 * offsets, requested offsets and timestamps into inclusive ranges.
 * ReadFilteredMessagesFromTopicAsync opens one assigned consumer per range and buffers records per
 * partition. It merges them by timestamp in either direction, decodes each to text via the schema
 * id in its header, filters it and passes matches to a callback. Publishing picks a publisher from
 * the resolved schema or only validates against it. PublishMoverItem resends a message as text, or
 * as original bytes with its schema header rewritten.
 */
using Confluent.Kafka;
using Confluent.SchemaRegistry;
using KafkaMagic.Core.Connector.Interfaces;
using KafkaMagic.Core.Connector.SchemaClient;
using KafkaMagic.Core.Types.Automation;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Config;
using KafkaMagic.Core.Types.Interfaces;
using KafkaMagic.Core.Types.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NJsonSchema;
using System.Net;
using System.Text;
using SchemaType = Confluent.SchemaRegistry.SchemaType;

namespace KafkaMagic.Core.Connector
{
    /// <summary>
    /// Keeps no state between calls beyond the injected services and two fixed timeouts. Each read
    /// builds and disposes its own consumers, and each publish builds and disposes its own
    /// publisher.
    /// </summary>
    public class TopicManagementClient : ITopicManagementClient
    {
        private readonly IJsonAvroParser _avroParser;
        private readonly IClusterManagementClient _clusterMgr;
        private readonly IScriptEngineFactory _filterFactory;
        /// <summary>
        /// Wait limit for each OffsetsForTimes lookup that turns a timestamp into an offset.
        /// </summary>
        private readonly TimeSpan _topicTimeout = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Wait limit for each single Consume call. A call that returns nothing within it is
        /// treated as no more data: it marks an ascending buffer finished, or ends one descending
        /// refill pass.
        /// </summary>
        private readonly TimeSpan _stopTimeout = TimeSpan.FromSeconds(5);

        public TopicManagementClient(IJsonAvroParser avroParser, IClusterManagementClient clusterMgr, IScriptEngineFactory filterFactory)
        {
            _avroParser = avroParser;
            _clusterMgr = clusterMgr;
            _filterFactory = filterFactory;
        }

        /// <summary>
        /// Delegates straight to the cluster management service with the same configuration.
        /// </summary>
        public async Task<ClusterMetadata> GetClusterMetadataAsync(KafkaClusterConfiguration config)
        {
            return await _clusterMgr.GetClusterMetadataAsync(config);
        }

        /// <summary>
        /// Resolves at most one schema for the whole batch, then either validates every message
        /// against it or publishes them one by one through a single publisher.
        /// </summary>
        public async Task PublishMessagesAsync(KafkaClusterConfiguration config, PublishRequest request, IEnumerable<PublishMessage> messages)
        {
            // The schema comes from the first match: an explicit id, then an explicit subject,
            // then the latest schema under '<topic>-value'. With an id or subject given but
            // UseSchema false, the messages go out as plain strings.
            RegisteredSchema schema = null;
            if (request.SchemaId != null)
            {
                schema = !request.UseSchema ? null : await _clusterMgr.GetSchemaAsync(config.SchemaRegistry!, request.SchemaId.Value);
            }
            else if (!string.IsNullOrWhiteSpace(request.SchemaSubject))
            {
                schema = !request.UseSchema ? null : await _clusterMgr.GetSchemaAsync(config.SchemaRegistry!, request.SchemaSubject);
            }
            else if (request.UseSchema)
            {
                string schemaSubject = SchemaSubjectFromTopic(request.Topic);
                // This fallback only asks the registry when a registry URL is configured. Without
                // one the schema stays null and the string publisher is used.
                schema = string.IsNullOrWhiteSpace(config.SchemaRegistry?.SchemaRegistryUrl) ? null
                    : DoubleCachedSchemaRegistryClient.GetClient(config.GetSchemaRegistryConfig())?.GetLatestSchemaAsync(schemaSubject).Result;
            }

            // Validate-only mode publishes nothing. With no schema it returns at once without
            // checking anything, and only Avro and JSON schemas can be checked.
            if (request.ValidateOnly)
            {
                if (schema == null)
                {
                    return;
                }
                else if (schema.SchemaType == SchemaType.Avro || schema.SchemaType == SchemaType.Json)
                {
                    // Stops at the first message that fails and throws with that message's error
                    // text. Since nothing is published in this mode, earlier messages leave no
                    // trace.
                    foreach (var msg in messages)
                    {
                        var validationError = ValidateMessageAgainstSchema(msg.MessageJson, schema.SchemaType, schema.SchemaString);
                        if (!string.IsNullOrWhiteSpace(validationError))
                        {
                            throw new ApplicationException("Schema validation failed: " + validationError);
                        }
                    }
                    return;
                }
                else
                {
                    throw new ApplicationException($"Schema type '{schema?.SchemaType}' is not supproted.");
                }
            }

            ITopicPublisher<string> publisher = null;
            try
            {
                // The publisher type follows the schema type: Avro, JSON schema, or plain string
                // when there is no schema. Any other schema type throws before any message is
                // sent.
                publisher = schema?.SchemaType switch
                {
                    SchemaType.Avro => new AvroTopicPublisher(config, request.Topic, request.ProducerCompressionType, request.ProducerCompressionLevel),
                    SchemaType.Json => new JsonSchemaTopicPublisher(config, request.Topic, request.ProducerCompressionType, request.ProducerCompressionLevel),
                    null => new StringTopicPublisher(config, request.Topic, request.ProducerCompressionType, request.ProducerCompressionLevel),
                    _ => throw new ApplicationException($"Schema type '{schema?.SchemaType}' is not supproted."),
                };

                foreach (PublishMessage message in messages)
                {
                    // A partition set on an individual message takes precedence over the request's
                    // PartitionId.
                    await publisher.PublishAsync(message.MessageJson, message.Key, message.Headers, message.Partition ?? request.PartitionId, schema, request.SubjectNameStrategy);
                }
            }
            finally
            {
                // Runs even when a publish throws part way through the batch, so the publisher is
                // always released.
                publisher?.Dispose();
            }
        }

        /// <summary>
        /// Builds one inclusive offset range per partition. It starts from the partition's current
        /// offsets and only ever narrows each range, first by the requested offsets and then by the
        /// timestamps.
        /// </summary>
        public async System.Threading.Tasks.Task<List<SearchBoundaries>> GetTopicBoundariesAsync(KafkaClusterConfiguration config, string topic, IEnumerable<PartitionOffsetsRequest> partitionsRequest, DateTimeOffset? lowTimestamp, DateTimeOffset? highTimestamp, bool getOffsetBoundaries, System.Threading.CancellationToken cancellationToken)
        {
            getOffsetBoundaries = true;
            // Uses the partitions named in the request when there are any, otherwise every
            // partition in the topic metadata.
            var metadataPartitionIds = partitionsRequest?.Any() == true
                ? partitionsRequest.Select(p => p.PartitionId).ToList()
                : (await _clusterMgr.GetTopicMetadataAsync(config, topic)).Partitions.Select(p => p.PartitionId).ToList();

            cancellationToken.ThrowIfCancellationRequested();
            // The exclusive high offset becomes an inclusive one. For example, low 10 and
            // exclusive high 50 give the range 10..49. An empty partition with low 5 and exclusive
            // high 5 gives 5..4, which later readers drop as empty.
            List<SearchBoundaries> topicBounds = _clusterMgr.GetTopicPartitionsOffsets(config, topic, metadataPartitionIds, getOffsetBoundaries)
                .Partitions.Select(p => new SearchBoundaries { PartitionId = p.PartitionId, LowIncl = p.OffsetLow, HighIncl = p.OffsetHighExcl - 1 })
                .ToList();

            cancellationToken.ThrowIfCancellationRequested();
            if (partitionsRequest?.Any() == true)
            {
                // Only requests that carry at least one offset take part, and they can only shrink
                // a range, never widen it.
                foreach (PartitionOffsetsRequest pr in partitionsRequest.Where(p => p.OffsetLow != null || p.OffsetHighExcl != null))
                {
                    // First throws if the offsets lookup returned no entry for a requested
                    // partition id.
                    SearchBoundaries b = topicBounds.First(b => b.PartitionId == pr.PartitionId);
                    // The low side moves up only. With LowIncl 10, a requested low of 20 gives 20,
                    // while a requested low of 5 leaves 10.
                    if (pr.OffsetLow != null && b.LowIncl < pr.OffsetLow)
                    {
                        b.LowIncl = pr.OffsetLow.Value;
                    }
                    // The requested high is exclusive. With HighIncl 49 and a requested exclusive
                    // high of 30, the range ends at 29; a requested 60 leaves 49.
                    if (pr.OffsetHighExcl != null && b.HighIncl >= pr.OffsetHighExcl)
                    {
                        b.HighIncl = pr.OffsetHighExcl.Value - 1;
                    }
                }
            }

            // Timestamp narrowing runs per partition, and each pass builds and disposes its own
            // short-lived consumer.
            if (lowTimestamp != null || highTimestamp != null)
            {
                foreach (SearchBoundaries b in topicBounds)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    AdjustBoundsByTimestamps(config, topic, b, lowTimestamp, highTimestamp);
                }
            }
            return topicBounds;
        }

        /// <summary>
        /// Reads the messages matching the specified criteria
        /// </summary>
        public async Task ReadFilteredMessagesFromTopicAsync(KafkaClusterConfiguration config, string topic, IEnumerable<SearchBoundaries> topicBounds, bool ascending,
            string filterScript, int maxResults, bool useSchema, Action<MessageContext> processFoundMessage, CancellationToken cancellationToken)
        {
            // A non-positive limit returns before any consumer is created.
            if (maxResults <= 0)
            {
                return;
            }

            // Throws when any range lacks an offset, and drops ranges that are empty, so no
            // consumer is opened for them.
            IEnumerable<SearchBoundaries> validBounds = EnsureOffsetsSpecified(topicBounds);
            Dictionary<int, ConsumerBuffer> consumers = null;
            try
            {
                // One consumer and one filter instance per partition range, then a merged read
                // across all of them until the limit, the data or the token runs out.
                consumers = CreateConsumersAssignStartOffsets(topic, validBounds, filterScript, config.GetConsumerConfig(), ascending, config.DescendingBufferLength);
                ReadFilteredMessagesFromConsumers(config, consumers, topic, maxResults, ascending, useSchema, processFoundMessage, cancellationToken);
            }
            finally
            {
                // Each filter is disposed, and each consumer is closed before it is disposed. This
                // runs on success, on cancellation and on exceptions from the read loop.
                if (consumers != null)
                {
                    foreach (ConsumerBuffer buffer in consumers.Values)
                    {
                        buffer?.Filter?.Dispose();
                        buffer?.Consumer?.Close();
                        buffer?.Consumer?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as the script overload, except that each partition's filter wraps the given
        /// callback instead of a compiled script.
        /// </summary>
        public async Task ReadFilteredMessagesFromTopicAsync(KafkaClusterConfiguration config, string topic, IEnumerable<SearchBoundaries> topicBounds, bool ascending,
            FilterFunctionCallback filter, int maxResults, bool useSchema, Action<MessageContext> processFoundMessage, CancellationToken cancellationToken)
        {
            if (maxResults <= 0)
            {
                return;
            }

            IEnumerable<SearchBoundaries> validBounds = EnsureOffsetsSpecified(topicBounds);
            Dictionary<int, ConsumerBuffer> consumers = null;
            try
            {
                consumers = CreateConsumersAssignStartOffsets(topic, validBounds, filter, config.GetConsumerConfig(), ascending, config.DescendingBufferLength);
                ReadFilteredMessagesFromConsumers(config, consumers, topic, maxResults, ascending, useSchema, processFoundMessage, cancellationToken);
            }
            finally
            {
                if (consumers != null)
                {
                    foreach (ConsumerBuffer buffer in consumers.Values)
                    {
                        buffer?.Filter?.Dispose();
                        buffer?.Consumer?.Close();
                        buffer?.Consumer?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Creates one consumer per range, each manually assigned to its partition at the offset
        /// where reading should begin. Assignment with an explicit offset means any committed group
        /// offsets are not used.
        /// </summary>
        private Dictionary<int, ConsumerBuffer> CreateConsumersAssignStartOffsets(string topic, IEnumerable<SearchBoundaries> validBounds, string filterScript, ConsumerConfig consumerConfig,
            bool ascending, int descendingBufferLength)
        {
            Dictionary<int, ConsumerBuffer> consumers = new();
            foreach (SearchBoundaries bounds in validBounds)
            {
                // Ascending reads start at LowIncl. Descending reads start one window below
                // HighIncl. For example, range 0..99 with window 20 starts at 80, and range 90..99
                // starts at 90 because the window would reach below the low end.
                long startOffset = !ascending ? Math.Max(bounds.LowIncl!.Value, bounds.HighIncl!.Value - descendingBufferLength + 1) : bounds.LowIncl!.Value;
                TopicPartitionOffset topicPartitionOffset = new(topic, new Partition(bounds.PartitionId), new Offset(startOffset));

                // The filter is made before the consumer, so a script that fails to compile leaves
                // no consumer behind.
                IMessageFilter filter = string.IsNullOrWhiteSpace(filterScript) ? null : _filterFactory.CreateFilter(filterScript);
                var consumer = new ConsumerBuilder<byte[], byte[]>(consumerConfig).Build();
                consumer.Assign(new[] { topicPartitionOffset });
                // Add throws if two ranges name the same partition. The null window offsets tell
                // the first descending refill that it still has to set its window.
                consumers.Add(bounds.PartitionId, new ConsumerBuffer
                {
                    Consumer = consumer,
                    Filter = filter,
                    SearchBoundaries = bounds,
                    StartOffsetIncl = null,
                    EndOffsetIncl = null,
                });
            }

            return consumers;
        }

        /// <summary>
        /// Unlike the script overload, every partition always gets a filter here, wrapping the
        /// callback.
        /// </summary>
        private Dictionary<int, ConsumerBuffer> CreateConsumersAssignStartOffsets(string topic, IEnumerable<SearchBoundaries> validBounds, FilterFunctionCallback filter, ConsumerConfig consumerConfig,
            bool ascending, int descendingBufferLength)
        {
            Dictionary<int, ConsumerBuffer> consumers = new();
            foreach (SearchBoundaries bounds in validBounds)
            {
                long startOffset = !ascending ? Math.Max(bounds.LowIncl!.Value, bounds.HighIncl!.Value - descendingBufferLength + 1) : bounds.LowIncl!.Value;
                TopicPartitionOffset topicPartitionOffset = new(topic, new Partition(bounds.PartitionId), new Offset(startOffset));

                var consumer = new ConsumerBuilder<byte[], byte[]>(consumerConfig).Build();
                consumer.Assign(new[] { topicPartitionOffset });
                consumers.Add(bounds.PartitionId, new ConsumerBuffer
                {
                    Consumer = consumer,
                    Filter = CreateAutomationFilter(filter),
                    SearchBoundaries = bounds,
                    StartOffsetIncl = null,
                    EndOffsetIncl = null,
                });
            }

            return consumers;
        }

        /// <summary>
        /// Alternates between picking the next buffered record across all partitions, decoding and
        /// filtering it, and topping buffers up again. The loop ends when the limit is reached, the
        /// buffers are all empty, or the token is cancelled.
        /// </summary>
        private void ReadFilteredMessagesFromConsumers(KafkaClusterConfiguration config, Dictionary<int, ConsumerBuffer> consumers, string topic, int maxResults,
            bool ascending, bool useSchema, Action<MessageContext> processFoundMessage, CancellationToken cancellationToken)
        {
            // Without a registry URL there is no client, and every message is read as raw UTF-8
            // text even when useSchema is set.
            DoubleCachedSchemaRegistryClient schemaRegistryClient = string.IsNullOrWhiteSpace(config.SchemaRegistry?.SchemaRegistryUrl) ? null
                : DoubleCachedSchemaRegistryClient.GetClient(config.GetSchemaRegistryConfig());
            // One reader cache serves every message of this read, so each schema id's reader is
            // built once per call.
            DatumReaderCache datumReaderCache = new();

            // The first fill happens before the loop so the first pick has candidates from every
            // partition.
            RefillBuffers(config, consumers, topic, ascending, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            long foundTotal = 0;
            while (foundTotal < maxResults && !cancellationToken.IsCancellationRequested)
            {
                // Returns null only when every buffer is empty, which ends the read.
                BufferedResult filteredResult = ascending ? GetNextResultFromBuffersAsc(consumers) : GetNextResultFromBuffersDesc(consumers);
                if (filteredResult == null)
                {
                    break;
                }

                MessageContext messageContext = ToMessageFilterContext(filteredResult.Result, useSchema, schemaRegistryClient, datumReaderCache, topic);
                MessageContext? filterResult = messageContext;
                // A filter returns the context to pass along, possibly a different object, or null
                // to reject the message. The assignment inside the condition keeps that returned
                // context.
                if (filteredResult.Filter == null || (filterResult = filteredResult.Filter.Execute(messageContext)) != null)
                {
                    foundTotal++;
                    // Counts matches per partition as well as overall. The processed count was
                    // already bumped when the record was taken from its buffer.
                    consumers[filteredResult.PartitionId].SearchBoundaries.IncrementFound();

                    // A filter may hand back a new context. Copying the raw bytes, raw headers and
                    // original schema id onto it keeps a later byte-exact copy possible.
                    filterResult.OriginalMessageBytes = messageContext.OriginalMessageBytes;
                    filterResult.OriginalHeaders = messageContext.OriginalHeaders;
                    filterResult.OriginalSchemaId = messageContext.OriginalSchemaId;
                    processFoundMessage.Invoke(filterResult);
                }

                // Stopping here avoids one more refill, and so one more round of Consume calls,
                // after the limit is met.
                if (foundTotal >= maxResults)
                {
                    break;
                }

                // Refilling after each pick keeps every unfinished partition represented in the
                // merge, so the timestamp order holds across partitions.
                RefillBuffers(config, consumers, topic, ascending, cancellationToken);
            }
        }

        /// <summary>
        /// PrefillBufferLength has two roles. Ascending uses it as the target buffer size.
        /// Descending uses it as the low-water mark below which a new window is loaded.
        /// </summary>
        private void RefillBuffers(KafkaClusterConfiguration config, Dictionary<int, ConsumerBuffer> consumers, string topic, bool ascending, CancellationToken cancellationToken)
        {
            if (ascending)
            {
                RefillBuffersAsc(consumers, config.PrefillBufferLength, cancellationToken);
            }
            else
            {
                RefillBuffersDesc(consumers, config.PrefillBufferLength, config.DescendingBufferLength, topic, cancellationToken);
            }
        }

        /// <summary>
        /// Always builds a wrapper, so the callback overload has no pass-all case.
        /// </summary>
        private IMessageFilter? CreateAutomationFilter(FilterFunctionCallback? filter)
        {
            return new AutomationFilter(filter!);
        }

        /// <summary>
        /// Throws exception if values for the upper or lower bounds are missing.
        /// Removes invalid parition bounds.
        /// </summary>
        private static IEnumerable<SearchBoundaries> EnsureOffsetsSpecified(IEnumerable<SearchBoundaries> topicBounds)
        {
            if (topicBounds == null) { throw new ArgumentNullException(nameof(topicBounds)); }

            // Checks every range before filtering anything, so one range with a missing offset
            // fails the whole call.
            foreach (SearchBoundaries b in topicBounds)
            {
                if (!b.LowIncl.HasValue || !b.HighIncl.HasValue)
                {
                    throw new ArgumentNullException(nameof(topicBounds), "Boundary Offset value is required ");
                }
            }

            // Keeps only non-empty ranges, such as 5..5, and drops ones like 5..4. The result is
            // materialised so later passes see a fixed list.
            return topicBounds.Where(b => b.HighIncl >= b.LowIncl && b.HighIncl != null && b.LowIncl != null).ToList();
        }


        /// <summary>
        /// Narrows one partition range so it covers only messages between the two timestamps. When
        /// the range is still non-empty, it then reads the messages at both ends to record their
        /// timestamps.
        /// </summary>
        private void AdjustBoundsByTimestamps(KafkaClusterConfiguration config, string topic, SearchBoundaries bounds, DateTimeOffset? lowTimestamp, DateTimeOffset? highTimestamp)
        {
            // A range that is already empty is left as it is, with no broker calls.
            if (bounds.LowIncl > bounds.HighIncl && bounds.LowIncl != null && bounds.HighIncl != null)
            {
                return;
            }

            // Both timestamps are compared in UTC, and reversed inputs are swapped, so passing
            // them in either order gives the same range.
            lowTimestamp = lowTimestamp?.ToUniversalTime();
            highTimestamp = highTimestamp?.ToUniversalTime();
            if (lowTimestamp != null && highTimestamp != null && lowTimestamp > highTimestamp)
            {
                (lowTimestamp, highTimestamp) = (highTimestamp, lowTimestamp);
            }

            // A throwaway consumer used only for the offset lookups and the two end reads. It is
            // disposed when the method returns.
            using var consumer = new ConsumerBuilder<byte[], byte[]>(config.GetConsumerConfig()).Build();
            if (lowTimestamp != null)
            {
                AdjustLowBound(lowTimestamp.Value, bounds, consumer, topic);
            }
            if (highTimestamp != null)
            {
                AdjustHighBound(highTimestamp.Value, bounds, consumer, topic);
            }

            // no need to seek if low bound is higher than high
            if (bounds.HighIncl!.Value >= bounds.LowIncl!.Value)
            {
                // Reads the first message of the narrowed range, only to learn its timestamp.
                consumer.Assign(new TopicPartitionOffset(topic, new Partition(bounds.PartitionId), new Offset(bounds.LowIncl!.Value)));
                var consumeResult = consumer.Consume(_stopTimeout); // this should position on the first offset with the timestamp >= timestamp

                // set timestamp if there is data at low bound position
                if (consumeResult != null)
                {
                    // If nothing arrives within the consume timeout, the low-end timestamp is left
                    // as it was.
                    bounds.LowInclTimestamp = consumeResult.Message?.Timestamp.UtcDateTime;
                }

                //  look at the high side
                // no need to seek if high-1 bound is lower than low
                if (bounds.HighIncl!.Value > bounds.LowIncl!.Value)
                {
                    // Moves the same consumer to the last offset of the range and reads one
                    // message there for the high-end timestamp.
                    consumer.Seek(new TopicPartitionOffset(topic, new Partition(bounds.PartitionId), new Offset(bounds.HighIncl!.Value)));
                    var highResult = consumer.Consume(_stopTimeout); // is positioned on the first offset with timestamp >= timestamp, this one should be timestamp-1

                    // set timestamp if there is data at high bound position
                    if (highResult != null)
                    {
                        bounds.HighInclTimestamp = highResult.Message?.Timestamp.UtcDateTime;
                    }
                }
                else
                {
                    // A single-message range has the same message at both ends, so it shares the
                    // one timestamp.
                    bounds.HighInclTimestamp = bounds.LowInclTimestamp;
                }
            }
        }

        /// <summary>
        /// Lowers HighIncl to the last offset whose timestamp is at or before the given one. The
        /// lookup asks for 1 ms later and steps back one offset. For example, with messages at
        /// offsets 41 at 12:00:00.000 and 42 at 12:00:00.001, a high of 12:00:00.000 returns 42, so
        /// HighIncl becomes 41.
        /// </summary>
        private void AdjustHighBound(DateTimeOffset timestamp, SearchBoundaries bounds, IConsumer<byte[], byte[]> consumer, string topic)
        {
            TopicPartitionTimestamp tts = new(topic, new Partition(bounds.PartitionId), new Timestamp(timestamp.AddMilliseconds(1)));
            Offset offset = consumer.OffsetsForTimes(new[] { tts }, _topicTimeout)[0].Offset;
            // A negative result means no message is later than the timestamp, so the whole range
            // already qualifies and is left alone.
            if (offset.Value >= 0)
            {
                long limit = offset.Value - 1;
                // Only tightens the range. A limit above the current HighIncl is ignored.
                if (bounds.HighIncl == null || limit < bounds.HighIncl)
                {
                    bounds.HighIncl = limit;
                }
            }
        }

        /// <summary>
        /// Raises LowIncl to the first offset whose timestamp is at or after the given one, as
        /// OffsetsForTimes returns.
        /// </summary>
        private void AdjustLowBound(DateTimeOffset timestamp, SearchBoundaries bounds, IConsumer<byte[], byte[]> consumer, string topic)
        {
            TopicPartitionTimestamp tts = new(topic, new Partition(bounds.PartitionId), new Timestamp(timestamp));
            Offset offset = consumer.OffsetsForTimes(new[] { tts }, _topicTimeout)[0].Offset;
            // Only moves the low end up, so a timestamp before the current range start changes
            // nothing.
            if (offset.Value >= 0 && (bounds.LowIncl == null || offset.Value > bounds.LowIncl))
            {
                bounds.LowIncl = offset.Value;
            }
            else if (offset == Offset.End)
            {
                // No message at or after the timestamp makes the range empty. For example,
                // HighIncl 49 sets LowIncl 50, which later readers drop.
                bounds.LowIncl = bounds.HighIncl + 1;
            }
        }

        /// <summary>
        /// Tops up each unfinished buffer by reading forward, and marks it finished once it passes
        /// or reaches the range's high end or stops receiving data.
        /// </summary>
        private void RefillBuffersAsc(Dictionary<int, ConsumerBuffer> consumers, int bufferLength, CancellationToken cancellationToken)
        {
            ConsumeResult<byte[], byte[]> record;
            // Finished buffers are skipped and never read again in this call.
            foreach (ConsumerBuffer buffer in consumers.Values.Where(b => !b.Eof))
            {
                // Reads only the shortfall. With a target of 10 and 7 records still buffered, at
                // most 3 are consumed.
                for (int i = buffer.ResultsBuffer.Count; i < bufferLength; i++)
                {
                    // Cancellation leaves the records already buffered in place and returns at
                    // once.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    record = buffer.Consumer.Consume(_stopTimeout);
                    // A timeout with no record ends this partition for good, even if the broker
                    // might deliver more later.
                    if (record == null)
                    {
                        buffer.Eof = true;
                        break;
                    }

                    // A record past HighIncl is not buffered, and the partition is finished.
                    if (record.Offset.Value > buffer.SearchBoundaries.HighIncl)
                    {
                        buffer.Eof = true; //ascending
                        break;
                    }

                    buffer.ResultsBuffer.Add(record);
                    // The record at HighIncl, or one flagged as the partition end, is kept and
                    // then closes the partition.
                    if (record.IsPartitionEOF || record.Offset.Value >= buffer.SearchBoundaries.HighIncl)
                    {
                        buffer.Eof = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads a partition backwards in forward-read windows that move down toward LowIncl. For
        /// example, with range 0..99, window 20 and low-water 5, the first pass buffers 80..99.
        /// Once 4 remain, the next window is 64..79, so the buffer returns to 20.
        /// </summary>
        private void RefillBuffersDesc(Dictionary<int, ConsumerBuffer> consumers, int refillBufferLength, int descendingBufferLength, string topic, CancellationToken cancellationToken)
        {
            foreach ((int partitionId, ConsumerBuffer buffer) in consumers)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // A buffer is refilled only when it falls below the low-water mark and its range
                // still has unread offsets.
                if (buffer.ResultsBuffer.Count < refillBufferLength && !buffer.Eof)
                {
                    // The first window matches the start offset the consumer was assigned when it
                    // was created, so no new assignment is needed.
                    if (buffer.StartOffsetIncl == null)
                    {
                        buffer.StartOffsetIncl = Math.Max(buffer.SearchBoundaries.LowIncl!.Value, buffer.SearchBoundaries.HighIncl!.Value - descendingBufferLength + 1);
                        buffer.EndOffsetIncl = buffer.SearchBoundaries.HighIncl!.Value;
                    }
                    else
                    {
                        // The next window ends just below the previous start. It starts far enough
                        // down to refill the buffer to a full window. For example, start 80,
                        // window 20 and 4 buffered give 64..79.
                        buffer.EndOffsetIncl = buffer.StartOffsetIncl.Value - 1;
                        buffer.StartOffsetIncl = Math.Max(buffer.SearchBoundaries.LowIncl!.Value, buffer.StartOffsetIncl.Value - descendingBufferLength + buffer.ResultsBuffer.Count);

                        // The consumer is moved only when the new window still lies inside the
                        // range. Reassigning resets it to the window's start.
                        if (buffer.EndOffsetIncl >= buffer.SearchBoundaries.LowIncl!.Value)
                        {
                            TopicPartitionOffset offset = new(topic, new Partition(partitionId), new Offset(buffer.StartOffsetIncl.Value));
                            buffer.Consumer.Assign(new[] { offset });
                        }
                    }

                    // Once the window drops below LowIncl, every offset of the range has been
                    // read, and the partition is finished.
                    if (buffer.EndOffsetIncl < buffer.SearchBoundaries.LowIncl!.Value)
                    {
                        buffer.Eof = true;
                        continue;
                    }

                    // Fills the buffer up to a full window. The records read here are all older
                    // than the ones already buffered.
                    for (int i = buffer.ResultsBuffer.Count; i < descendingBufferLength; i++)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        ConsumeResult<byte[], byte[]> record = buffer.Consumer.Consume(_stopTimeout);
                        if (record == null)
                        {
                            // A timeout ends only this pass. Unlike the ascending reader, it does
                            // not mark the partition finished.
                            break;
                        }

                        // A record above the window's end belongs to the previous window and is
                        // not buffered again.
                        if (record.Offset.Value > buffer.EndOffsetIncl)
                        {
                            break;
                        }

                        buffer.ResultsBuffer.Add(record);

                        if (record.IsPartitionEOF || record.Offset.Value >= buffer.EndOffsetIncl)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the newest buffered record across all partitions: the latest timestamp, with ties
        /// broken by the highest offset. This gives a descending merge of all partitions.
        /// </summary>
        private static BufferedResult GetNextResultFromBuffersDesc(Dictionary<int, ConsumerBuffer> consumers)
        {
            BufferedResult bufferedResult = null;
            ConsumeResult<byte[], byte[]> res = consumers.SelectMany(c => c.Value.ResultsBuffer).Where(r => r != null).OrderBy(r => r.Message?.Timestamp.UnixTimestampMs).ThenBy(r => r.Offset.Value).LastOrDefault();
            if (res != null)
            {
                // Buffers are keyed by partition id, so the record's partition finds its buffer.
                ConsumerBuffer c = consumers[res.Partition.Value];
                bufferedResult = new BufferedResult { Consumer = c.Consumer, Filter = c.Filter, PartitionId = c.SearchBoundaries.PartitionId, Result = res };
                // The record's partition gets its processed count bumped, and its current position
                // is moved to this record's offset and timestamp.
                c.SearchBoundaries.IncrementProcessed();
                c.SearchBoundaries.UpdateCurrentPointer(res.Offset.Value, res.Message?.Timestamp.UtcDateTime);
                // Taking the record out shrinks the buffer, which is what later triggers a refill.
                c.ResultsBuffer.Remove(res);
            }

            return bufferedResult;
        }

        /// <summary>
        /// Takes the oldest buffered record across all partitions: the earliest timestamp, with
        /// ties broken by the lowest offset. This gives an ascending merge.
        /// </summary>
        private static BufferedResult GetNextResultFromBuffersAsc(Dictionary<int, ConsumerBuffer> consumers)
        {
            BufferedResult bufferedResult = null;
            ConsumeResult<byte[], byte[]> res = consumers.SelectMany(c => c.Value.ResultsBuffer).Where(r => r != null).OrderBy(r => r.Message?.Timestamp.UnixTimestampMs).ThenBy(r => r.Offset.Value).FirstOrDefault();
            if (res != null)
            {
                ConsumerBuffer c = consumers[res.Partition.Value];
                bufferedResult = new BufferedResult { Consumer = c.Consumer, Filter = c.Filter, PartitionId = c.SearchBoundaries.PartitionId, Result = res };
                c.SearchBoundaries.IncrementProcessed();
                c.SearchBoundaries.UpdateCurrentPointer(res.Offset.Value, res.Message?.Timestamp.UtcDateTime);
                c.ResultsBuffer.Remove(res);
            }

            return bufferedResult;
        }

        /// <summary>
        /// Builds the context passed to filters from one consumed record, with the decoded text and
        /// schema details and the untouched bytes.
        /// </summary>
        private MessageContext ToMessageFilterContext(ConsumeResult<byte[], byte[]> consumeResult, bool useSchema, ISchemaRegistryClient schemaRegistryClient, DatumReaderCache datumReaderCache, string topic)
        {
            //// first attempt to parse message as schema
            MessageSchemaData messageSchemaData = GetMessageJson(consumeResult.Message.Value, useSchema, schemaRegistryClient, datumReaderCache, topic);
            // Headers are kept twice: as decoded text for filters, and as raw bytes in
            // OriginalHeaders. Both keep the first value of a repeated key, so PublishMessageBytes
            // can pair them by key.
            return new MessageContext
            {
                Timestamp = consumeResult.Message.Timestamp.UtcDateTime,
                Topic = consumeResult.Topic,
                Partition = consumeResult.Partition.Value,
                Offset = consumeResult.Offset.Value,
                SchemaId = messageSchemaData.SchemaId,
                OriginalSchemaId = messageSchemaData.SchemaId,
                SchemaType = messageSchemaData.SchemaType,
                Key = consumeResult.Message.Key,
                Headers = GetMessageHeaders(consumeResult.Message.Headers),
                OriginalHeaders = consumeResult.Message.Headers?.GroupBy(h => h.Key).ToDictionary(g => g.Key, g => g.First().GetValueBytes()),
                Message = messageSchemaData.Message,
                OriginalMessageBytes = consumeResult.Message.Value,
                Error = messageSchemaData.Error,
            };
        }

        /// <summary>
        /// Returns null rather than an empty dictionary when the record has no headers.
        /// </summary>
        private static IDictionary<string, string?>? GetMessageHeaders(Headers headers)
        {
            int len = headers?.Count ?? 0;
            if (len == 0)
            {
                return null;
            }

            Dictionary<string, string?> hdrs = new(len);
            for (int i = 0; i < len; i++)
            {
                try
                {
                    IHeader hdr = headers![i];
                    // When a key repeats, only its first value is kept.
                    if (!hdrs.ContainsKey(hdr.Key))
                    {
                        string? val = null;
                        // A value that fails to decode is stored as null, so the header itself is
                        // still kept.
                        try
                        {
                            val = ConvertBytesToString(hdr.GetValueBytes());
                        }
                        catch (Exception) // value may have invalid format
                        {
                            val = null;
                        }
                        hdrs.TryAdd(hdr.Key, val);
                    }
                }
                catch
                {
                    // A header that cannot be read or keyed is skipped, and the remaining headers
                    // are still collected.
                    continue;
                }
            }

            return hdrs;
        }

        /// <summary>
        /// Schema decoding needs both the caller's flag and a registry client. Otherwise the
        /// payload is read as plain UTF-8 text with no schema id.
        /// </summary>
        private MessageSchemaData GetMessageJson(byte[] messageBytes, bool useSchema, ISchemaRegistryClient schemaRegistryClient, DatumReaderCache datumReaderCache, string topic)
        {
            //// parse if message as schema
            if (useSchema && schemaRegistryClient != null)
            {
                return ParseDataUsingSchema(messageBytes, schemaRegistryClient, datumReaderCache, topic);
            }

            //// otherwise fallback to raw data
            return new MessageSchemaData
            {
                Message = ConvertBytesToString(messageBytes),
                SchemaId = null,
                SchemaType = null,
            };
        }

        /// <summary>
        /// Decodes a payload that begins with a one-byte marker and a four-byte schema id. Anything
        /// it cannot decode comes back as raw text with an error note rather than an exception.
        /// </summary>
        private MessageSchemaData ParseDataUsingSchema(byte[] messageBytes, ISchemaRegistryClient schemaRegistryClient, DatumReaderCache datumReaderCache, string topic)
        {
            // A null payload gives a null message, and an empty one gives an empty string. In both
            // cases nothing is read from the stream.
            if (messageBytes == null || !messageBytes.Any())
            {
                return new MessageSchemaData
                {
                    Message = messageBytes == null ? null : "",
                    SchemaId = null,
                    SchemaType = null,
                };
            }

            using MemoryStream stream = new(messageBytes);
            using BinaryReader reader = new(stream);
            byte magicByte = reader.ReadByte(); // first byte indicates whether message is encoded with schema
            // A payload without the marker byte is taken as plain text, with no schema id.
            if (magicByte != Constants.MagicByte)
            {
                //// this is not encoded with schema
                return new MessageSchemaData
                {
                    Message = ConvertBytesToString(messageBytes),
                    SchemaId = null,
                    SchemaType = null,
                };
            }

            //// Next four bytes are the schema ID
            int schemaId = IPAddress.NetworkToHostOrder(reader.ReadInt32());
            // The id was read as four big-endian bytes and converted to host order. This leaves
            // the stream at the first payload byte, where the decoders below start.
            Schema? schema = null;
            string schemaError = null;
            try
            {
                // Looks up the schema by the id carried in the message.
                schema = schemaRegistryClient.GetSchemaAsync(schemaId).Result;
            }
            catch
            {
                // check for default schema
                schemaError = $"Schema Id {schemaId} not found.";
                // If the id is unknown, the latest schema under '<topic>-value' is tried instead.
                // The error text keeps a record of the substitution.
                string subject = null;
                try
                {
                    subject = SchemaSubjectFromTopic(topic);
                    schema = schemaRegistryClient.GetLatestSchemaAsync(subject).Result;
                    // When the fallback succeeds, the reported schema id becomes the fallback
                    // schema's id rather than the one in the message.
                    schemaId = (schema as RegisteredSchema).Id;
                    schemaError += $" Using default Schema Subject '{subject}'.";
                }
                catch
                {
                    schemaError += $" Default Schema Subject '{subject}' not found.";
                }
            }

            // When both lookups fail, the message is returned as raw text, still carrying the id
            // from its header.
            if (schema == null)
            {
                return new MessageSchemaData
                {
                    Message = ConvertBytesToString(messageBytes),
                    SchemaId = schemaId,
                    SchemaType = null,
                    Error = schemaError,
                };
            }

            try
            {
                switch (schema.SchemaType)
                {
                    case SchemaType.Avro:
                        {
                            Avro.Schema avroSchema = Avro.Schema.Parse(schema.SchemaString);
                            // Primitive schemas, such as a bare string or long, are read straight
                            // to JSON text. Any other schema is read as a generic record and then
                            // converted.
                            if (avroSchema is Avro.PrimitiveSchema)
                            {
                                // The cache is keyed by schema id, so repeated messages with the
                                // same id reuse one reader.
                                string messageText = datumReaderCache.ReadPrimitiveJson(schemaId, avroSchema, stream);
                                return new MessageSchemaData
                                {
                                    Message = messageText,
                                    SchemaId = schemaId,
                                    SchemaType = schema.SchemaType.ToString(),
                                    Error = schemaError,
                                };
                            }
                            else // RecordSchema
                            {
                                Avro.Generic.GenericRecord record = datumReaderCache.ReadGenericRecord(schemaId, avroSchema, stream);
                                return new MessageSchemaData
                                {
                                    Message = _avroParser.ToJsonString(record),
                                    SchemaId = schemaId,
                                    SchemaType = schema.SchemaType.ToString(),
                                    Error = schemaError,
                                };
                            }
                        }

                    case SchemaType.Protobuf:
                        {
                            return new MessageSchemaData
                            {
                                Message = ProtobufToJsonString(stream),
                                SchemaId = schemaId,
                                SchemaType = schema.SchemaType.ToString(),
                                Error = schemaError,
                            };
                        }
                    case SchemaType.Json:
                        {
                            return new MessageSchemaData
                            {
                                Message = JsonStreamToString(stream),
                                SchemaId = schemaId,
                                SchemaType = schema.SchemaType.ToString(),
                                Error = schemaError,
                            };
                        }

                    // Schema types not handled above keep the raw text, and their name is added to
                    // the error.
                    default:
                        {
                            return new MessageSchemaData
                            {
                                Message = ConvertBytesToString(messageBytes),
                                SchemaId = schemaId,
                                SchemaType = schema.SchemaType.ToString(),
                                Error = schemaError + $" Unknown schema type '{schema.SchemaType}'.",
                            };
                        }
                }
            }
            catch (Exception ex)
            {
                // Any decoding failure falls back to raw text, and the exception's message is
                // added to the error.
                return new MessageSchemaData
                {
                    Message = ConvertBytesToString(messageBytes),
                    SchemaId = schemaId,
                    SchemaType = schema?.SchemaType.ToString(),
                    Error = schemaError + " Deserialization error: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Null stays null. Each NUL character becomes the two characters backslash and zero: the
        /// bytes 'a', 0, 'b' give the text a\0b.
        /// </summary>
        private static string ConvertBytesToString(byte[] messageBytes)
        {
            return messageBytes == null ? null : Encoding.UTF8.GetString(messageBytes)?.Replace("\0", "\\0");
        }

        /// <summary>
        /// For example, the topic "orders" maps to the subject "orders-value".
        /// </summary>
        private static string SchemaSubjectFromTopic(string topicName)
        {
            return topicName + "-value";
        }

        /// <summary>
        /// Converts stream to string.
        /// </summary>
        private static string JsonStreamToString(MemoryStream stream)
        {
            // Reads from the stream's current position, so the header bytes already consumed are
            // not included.
            using (StreamReader sr = new(stream, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        private static string ProtobufToJsonString(MemoryStream stream)
        {
            return "ERROR: Protobuf serialization is not implemented";
        }

        /// <summary>
        /// Returns null when the message fits the schema, or a short error text otherwise. It never
        /// throws: parsing and building failures also come back as text.
        /// </summary>
        public static string ValidateMessageAgainstSchema(string message, SchemaType schemaType, string schemaString)
        {
            try
            {
                switch (schemaType)
                {
                    case SchemaType.Avro:
                        // For Avro, success means the JSON can be built into a record and encoded
                        // against the schema. Any exception along the way becomes the error text.
                        Avro.Schema avroSchema = Avro.Schema.Parse(schemaString);
                        // If the builder returns something other than a generic record, nothing is
                        // encoded and the message is accepted.
                        if (AvroRecordBuilder.BuildGenericRecord(message, schemaString) is Avro.Generic.GenericRecord record)
                        {
                            using MemoryStream m = new();
                            new Avro.Generic.GenericWriter<Avro.Generic.GenericRecord>(avroSchema).Write(record, new Avro.IO.BinaryEncoder(m));
                        }

                        break;

                    case SchemaType.Json:
                        // Blank or whitespace-only JSON is rejected before the schema is loaded.
                        if (string.IsNullOrWhiteSpace(message))
                        {
                            return "Message is empty.";
                        }

                        // All errors are joined with "; ". For example, two errors A and B give
                        // "A; B".
                        ICollection<NJsonSchema.Validation.ValidationError> errors = JsonSchema.FromJsonAsync(schemaString).Result.Validate(message);
                        if (errors != null && errors.Any())
                        {
                            return errors.Select(r => r.ToString()).Aggregate((e, n) => e + "; " + n);
                        }

                        break;
                    default:
                        return $"Unsupported schema type {schemaType}";
                }
            }
            catch (Exception ex)
            {
                // Schema parse errors and builder or encoder exceptions all end up here, prefixed
                // with "Validation error. ".
                return "Validation error. " + ex.Message;
            }

            return null;
        }

        /// <summary>
        /// Routes one read message to the target topic by the work's schema mode. With publish
        /// false it only checks that the topic exists and that the message fits the chosen schema.
        /// </summary>
        public void PublishMoverItem(MessageContext context, MoverWorkDescriptor work, KafkaClusterConfiguration sourceConfig, KafkaClusterConfiguration targetConfig, bool publish, List<string> targetTopics)
        {
            string topic = GetTargetTopic(context, work);
            // In check mode the topic must already be in the given list of target topics, and the
            // check is an exact, case-sensitive match.
            if (!publish && !targetTopics.Contains(topic))
            {
                throw new ApplicationException("Topic '" + topic + "' not found in target cluster.");
            }

            switch (work.UseTargetSchema)
            {
                case TargetSchemaType.None: // do not use schemas - publish string message
                    {
                        // Original bytes are copied when the work or the message asks for it.
                        // Otherwise the decoded text is sent as a plain string.
                        if (work.CopyExactBytes || context.CopyOriginalMessageBytes)
                        {
                            PublishMessageBytes(topic, context, work, targetConfig, publish);
                            break;
                        }

                        PublishTransformedMessage(topic, null, context, work, targetConfig, publish);
                        break;
                    }

                case TargetSchemaType.Context:
                    {
                        // A message read without a schema id behaves as in the None mode.
                        if (context.SchemaId == null)
                        {
                            if (work.CopyExactBytes || context.CopyOriginalMessageBytes)
                            {
                                PublishMessageBytes(topic, context, work, targetConfig, publish);
                                break;
                            }

                            PublishTransformedMessage(topic, null, context, work, targetConfig, publish); // no schema -> use string
                            break;
                        }

                        // The message's schema id is looked up in the target cluster's registry,
                        // so the same id must exist there.
                        var schema = _clusterMgr.GetSchemaAsync(targetConfig.SchemaRegistry!, context.SchemaId.Value).Result;
                        PublishTransformedMessage(topic, schema, context, work, targetConfig, publish);

                        break;
                    }

                case TargetSchemaType.LatestSubject:
                    {
                        // The schema is taken from the subject named in the work, not from the
                        // message.
                        var schema = _clusterMgr.GetSchemaAsync(targetConfig.SchemaRegistry!, work.TargetSubject).Result;
                        PublishTransformedMessage(topic, schema, context, work, targetConfig, publish);
                        break;
                    }

                case TargetSchemaType.Id:
                    {
                        // The Id mode cannot proceed without a target id, and fails before any
                        // registry call.
                        if (work.TargetId == null)
                        {
                            throw new ApplicationException("Missing target schema Id for TargetSchemaType.Id");
                        }

                        var schema = _clusterMgr.GetSchemaAsync(targetConfig.SchemaRegistry!, work.TargetId.Value).Result;
                        PublishTransformedMessage(topic, schema, context, work, targetConfig, publish);
                        break;
                    }
            }
        }

        /// <summary>
        /// Sends the message text through a publisher chosen by schema type. With publish false it
        /// only validates the text, as PublishMessagesAsync does in validate-only mode.
        /// </summary>
        private void PublishTransformedMessage(string topic, RegisteredSchema schema, MessageContext context, MoverWorkDescriptor work, KafkaClusterConfiguration targetConfig, bool publish)
        {
            if (!publish)
            {
                if (schema == null)
                {
                    return;
                }
                else if (schema.SchemaType == SchemaType.Avro || schema.SchemaType == SchemaType.Json)
                {
                    string validationError = ValidateMessageAgainstSchema(context.Message, schema.SchemaType, schema.SchemaString);
                    if (!string.IsNullOrWhiteSpace(validationError))
                    {
                        throw new ApplicationException("Schema validation failed: " + validationError);
                    }

                    return;
                }
                else
                {
                    throw new ApplicationException($"Schema type '{schema?.SchemaType}' is not supproted.");
                }
            }

            ITopicPublisher<string> publisher = null;
            try
            {
                // A new publisher is created and disposed for every message sent this way.
                publisher = schema?.SchemaType switch
                {
                    SchemaType.Avro => new AvroTopicPublisher(targetConfig, topic, work.CompressionType, work.CompressionLevel),
                    SchemaType.Json => new JsonSchemaTopicPublisher(targetConfig, topic, work.CompressionType, work.CompressionLevel),
                    null => new StringTopicPublisher(targetConfig, topic, work.CompressionType, work.CompressionLevel),
                    _ => throw new ApplicationException($"Schema type '{schema?.SchemaType}' is not supproted."),
                };

                var subjectNameStrategy = (SubjectNameStrategyEx)work.SubjectNameStrategy;
                // Header values are re-encoded as UTF-8. Headers whose values could not be decoded
                // were stored as null on read and stay null.
                List<MessageHeader>? headers = context.Headers?.Select(p => new MessageHeader { Key = p.Key, Value = p.Value == null ? null : Encoding.UTF8.GetBytes(p.Value) }).ToList();
                // No partition is passed. Wait blocks the caller, and a publish failure arrives
                // wrapped in an AggregateException.
                publisher.PublishAsync(context.Message, context.Key, headers, null, schema, subjectNameStrategy).Wait();
            }
            finally
            {
                publisher?.Dispose();
            }
        }

        /// <summary>
        /// Sends the original payload bytes, changing only the five-byte schema header to match the
        /// context's current schema id. With publish false it only validates the text against that
        /// id's schema.
        /// </summary>
        private void PublishMessageBytes(string topic, MessageContext context, MoverWorkDescriptor work, KafkaClusterConfiguration targetConfig, bool publish)
        {
            if (!publish)
            {
                // Validation runs only when the message has a schema id. Schema types other than
                // Avro and JSON produce an error text here, so they throw.
                if (context.SchemaId != null)
                {
                    RegisteredSchema schema = _clusterMgr.GetSchemaAsync(targetConfig.SchemaRegistry!, context.SchemaId.Value).Result;
                    string validationError = ValidateMessageAgainstSchema(context.Message, schema.SchemaType, schema.SchemaString);
                    if (!string.IsNullOrWhiteSpace(validationError))
                    {
                        throw new ApplicationException("Schema validation failed: " + validationError);
                    }
                }
                return;
            }

            //// no transformation of data happened: use original message bytes
            //// copy original message bytes and apply schema settings per work description
            byte[] data;
            // An unchanged id, including none before and none now, sends the bytes exactly as
            // read.
            if (context.OriginalSchemaId == context.SchemaId)
            {
                data = context.OriginalMessageBytes;
            }
            else if (context.SchemaId == null)
            {
                // strip schema
                if (context.OriginalMessageBytes[0] != Constants.MagicByte)
                {
                    throw new ApplicationException("Inconsistent MagicByte in OriginalMessageBytes");
                }
                data = new byte[context.OriginalMessageBytes.Length - 5];
                Array.Copy(context.OriginalMessageBytes, 5, data, 0, data.Length);
            }
            else if (context.OriginalSchemaId == null)
            {
                // add schema
                data = new byte[context.OriginalMessageBytes.Length + 5];
                data[0] = Constants.MagicByte;
                byte[] schemaIdBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(context.SchemaId.Value));
                Array.Copy(schemaIdBytes, 0, data, 1, schemaIdBytes.Length);
                Array.Copy(context.OriginalMessageBytes, 0, data, 5, context.OriginalMessageBytes.Length);
            }
            else
            {
                // substitute schema
                if (context.OriginalMessageBytes[0] != Constants.MagicByte)
                {
                    throw new ApplicationException("Inconsistent MagicByte in OriginalMessageBytes");
                }
                // Keeps the payload from byte five on and writes the new id in place of the old
                // one, so the length stays the same.
                data = new byte[context.OriginalMessageBytes.Length];
                data[0] = Constants.MagicByte;
                byte[] schemaIdBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(context.SchemaId.Value));
                Array.Copy(schemaIdBytes, 0, data, 1, schemaIdBytes.Length);
                Array.Copy(context.OriginalMessageBytes, 5, data, 5, context.OriginalMessageBytes.Length - 5);
            }

            ITopicPublisher<byte[]> publisher = null;
            try
            {
                // The data already carries its schema header, so the binary publisher is given no
                // schema.
                publisher = new BinaryTopicPublisher(topic, targetConfig, work.CompressionType, work.CompressionLevel);
                // A header whose text is as read keeps its bytes as read, binary ones and nulls too.
                List<MessageHeader> headers = context.Headers?.Select(p => new MessageHeader { Key = p.Key,
                    Value = context.OriginalHeaders != null && context.OriginalHeaders.TryGetValue(p.Key, out var bytes) && ConvertBytesToString(bytes) == p.Value
                        ? bytes : p.Value == null ? null : Encoding.UTF8.GetBytes(p.Value) }).ToList();
                publisher.PublishAsync(data, context.Key, headers, null, null, default).Wait();
            }
            finally
            {
                publisher?.Dispose();
            }
        }

        /// <summary>
        /// The special target "~context~" means each message goes to the topic it was read from. A
        /// blank result throws, with a message that says which of the two cases produced it.
        /// </summary>
        private static string GetTargetTopic(MessageContext context, MoverWorkDescriptor work)
        {
            string topic = work.TargetTopic == "~context~" ? context.Topic : work.TargetTopic;
            if (string.IsNullOrWhiteSpace(topic))
            {
                if (work.TargetTopic == "~context~")
                {
                    throw new ApplicationException("Empty Target topic in the Context object.");
                }
                throw new ApplicationException("Target topic required.");
            }

            return topic;
        }
    }
}
