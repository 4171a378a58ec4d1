using Avro.Generic;
using Avro.IO;

namespace KafkaMagic.Core.Connector
{
    public partial class AvroTopicPublisher
    {
        /// <summary>
        /// Registry wire format: the magic byte, the schema id as a big-endian int32, then the
        /// record's Avro binary encoding with the registered schema.
        /// </summary>
        private byte[] Serialize<T>(T record, int schemaId)
        {
            var schema = Avro.Schema.Parse(_schemaRegistryClient.GetSchemaAsync(schemaId).Result.SchemaString);
            using var stream = new MemoryStream();
            stream.WriteByte(Constants.MagicByte);
            var id = BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(schemaId));
            stream.Write(id, 0, id.Length);
            new GenericDatumWriter<T>(schema).Write(record, new BinaryEncoder(stream));
            return stream.ToArray();
        }
    }
}
