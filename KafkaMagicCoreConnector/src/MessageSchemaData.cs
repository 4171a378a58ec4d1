/*
 * Holds a message text with its schema id and schema type, or an error.
 */
namespace KafkaMagic.Core.Connector
{
    public class MessageSchemaData
    {
        public string Message { get; set; }
        public int? SchemaId { get; set; }
        public string SchemaType { get; set; }
        public string Error { get; set; }
    }
}
