/*
 * Declares conversion of an Avro generic record to a JSON string.
 */
using Avro.Generic;

namespace KafkaMagic.Core.Types.Interfaces;

public interface IJsonAvroParser
{
    string ToJsonString(GenericRecord record);
}
