/*
 * Turns the text of a topic publish request into one or more PublishMessage objects. Without the
 * multi-message or context flag, the text is passed through unparsed as a single message.
 * Otherwise it is parsed as JSON and split into array elements when several messages are sent.
 * When context is used, each element is read as an envelope whose Partition, Headers, Key and
 * Message properties fill the matching fields. Partition, key and header values are checked and
 * converted to an int or byte arrays, and malformed input raises ApplicationException.
 */
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Query;
using KafkaMagic.Core.UiApi.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace KafkaMagic.Core.UiApi.Logic
{
    public class JsonMessageConverter
    {
        public IEnumerable<PublishMessage> ParseMessageData(TopicPublishRequest request)
        {
            if (!request.MultiMessage && !request.UseContext)
            {
                // No parsing happens here, so the data need not be valid JSON on this path.
                return new PublishMessage[] { new PublishMessage { MessageJson = request.Data } };
            }

            var jToken = JToken.Parse(request.Data);
            IEnumerable<JToken> jMessages;
            if (request.MultiMessage)
            {
                if (!(jToken is JArray jArray)) throw new ApplicationException("Message is not an array.");
                jMessages = jArray;
            }
            else
            {
                jMessages = new JToken[] { jToken };
            }

            if (request.UseContext)
                return jMessages.Select(c => ParseContext(c)).ToList();

            // Each element is written back as compact JSON text without indentation.
            return jMessages.Select(m => new PublishMessage { MessageJson = m.ToString(Formatting.None) });
        }

        private PublishMessage ParseContext(JToken c)
        {
            return new PublishMessage
            {
                Partition = ParsePartition(c["Partition"]),
                Headers = ParseHeaders(c["Headers"]),
                Key = ParseKey(c["Key"]),
                MessageJson = c["Message"]?.ToString(Formatting.None)
            };
        }

        private int? ParsePartition(JToken jPtn)
        {
            // A missing or null partition leaves the partition unset.
            if (jPtn == null || jPtn.Type == JTokenType.Null) return null;

            // Both "3" and 3 give 3. A value like 3.5, true or "x" is rejected.
            if (jPtn.Type == JTokenType.String)
            {
                if (!int.TryParse(jPtn.Value<string>(), out var ptnVal))
                    throw new ApplicationException("Message Partition must be represented by an integer number.");

                return ptnVal;
            }

            if (jPtn.Type == JTokenType.Integer) return jPtn.Value<int>();

            throw new ApplicationException("Message Partition must be represented by an integer number.");
        }

        private IEnumerable<MessageHeader> ParseHeaders(JToken jHdrs)
        {
            if (jHdrs == null || jHdrs.Type == JTokenType.Null)
                return null;
            if (!(jHdrs is JObject jObject))
                throw new ApplicationException("Headers must be represented by an object with properties.");

            // Each property name becomes a header key, in the order the properties appear.
            return jObject.Properties().Select(p => new MessageHeader { Key = p?.Name, Value = ConvertHeaderValue(p) }).ToList();
        }

        private static byte[] ConvertHeaderValue(JProperty p)
        {
            // An explicit JSON null is a JToken of type Null, not a C# null; both give a null value.
            if (p?.Value == null || p.Value.Type == JTokenType.Null)
                return null;

            if (p.Value.Type == JTokenType.String)
                return Encoding.UTF8.GetBytes(p.Value.Value<string>());

            // An array such as [1,2,3] is converted element by element into a byte array.
            if (p.Value.Type == JTokenType.Array)
                return p.Value.ToObject<byte[]>();

            throw new ApplicationException("Header value must be either byte array or UTF8 string.");
        }

        private byte[] ParseKey(JToken jKey)
        {
            // Keys follow the same rules as header values: null, a UTF-8 string or a byte array.
            if (jKey == null || jKey.Type == JTokenType.Null) return null;

            if (jKey.Type == JTokenType.String)
                return Encoding.UTF8.GetBytes(jKey.Value<string>());

            if (jKey.Type == JTokenType.Array)
                return jKey.ToObject<byte[]>();

            throw new ApplicationException("Key value must be either byte array or UTF8 string.");
        }
    }
}
