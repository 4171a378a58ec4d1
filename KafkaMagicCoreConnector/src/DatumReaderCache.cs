/*
 * Decodes Avro binary data from a stream, either into a GenericRecord or into a JSON string for
 * primitive schemas. Readers are cached per schema type and writer id, so repeated decodes for the
 * same id reuse one reader. Each reader is built with the writer schema as both its writer and
 * reader schema, so data is read in the shape it was written.
 */
using Avro;
using Avro.Generic;
using Avro.IO;
using Avro.Specific;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KafkaMagic.Core.Connector;

public class DatumReaderCache
{
    /// <summary>
    /// Keyed first by Schema.Type and then by writer id; values are object so that readers of
    /// different generic types can share one map, and they are cast back when fetched.
    /// </summary>
    private readonly Dictionary<Schema.Type, Dictionary<int, object>> _readerCache =
        new Dictionary<Schema.Type, Dictionary<int, object>>();

    public GenericRecord ReadGenericRecord(int writerId, Schema writerSchema, Stream stream)
    {
        var datumReader = GetGenericDatumReader(writerId, writerSchema);
        var binaryDecoder = new BinaryDecoder(stream);
        // A null reuse argument makes the reader build a new record on every call.
        return datumReader.Read(null, binaryDecoder);
    }

    public string ReadPrimitiveJson(int writerId, Schema writerSchema, Stream stream)
    {
        var decoder = new BinaryDecoder(stream);
        // Each supported tag reads one value with a reader of the matching CLR type and serializes
        // it with Json.NET, so a Long 42 becomes the text 42 and a String abc becomes "abc" with
        // quotes.
        switch (writerSchema.Tag)
        {
            case Schema.Type.Null:
                // Returns a C# null, not the JSON text null.
                return null;
            case Schema.Type.Boolean:
                var boolReader = GetSpecificDatumReader<bool>(writerId, writerSchema);
                return ToJValueString(boolReader.Read(default(bool), decoder));
            case Schema.Type.Int:
                var intReader = GetSpecificDatumReader<int>(writerId, writerSchema);
                return ToJValueString(intReader.Read(default(int), decoder));
            case Schema.Type.Long:
                var longReader = GetSpecificDatumReader<long>(writerId, writerSchema);
                return ToJValueString(longReader.Read(default(long), decoder));
            case Schema.Type.Float:
                var floatReader = GetSpecificDatumReader<float>(writerId, writerSchema);
                return ToJValueString(floatReader.Read(default(float), decoder));
            case Schema.Type.Double:
                var doubleReader = GetSpecificDatumReader<double>(writerId, writerSchema);
                return ToJValueString(doubleReader.Read(default(double), decoder));
            case Schema.Type.Bytes:
                var bytesReader = GetSpecificDatumReader<byte[]>(writerId, writerSchema);
                // Projecting bytes to ints makes Json.NET write a number array, so bytes 1 and 2
                // give [1,2] instead of its base64 string for byte[].
                return ToJValueString((from b in bytesReader.Read(null, decoder) select (int)b));
            case Schema.Type.String:
                var stringReader = GetSpecificDatumReader<string>(writerId, writerSchema);
                return ToJValueString(stringReader.Read(null, decoder));
        }

        // Other tags, such as Record, Array or Union, fall through to this error text, which is
        // returned as the value instead of an exception being thrown.
        return $"ERROR: unsupported primitive schema type {writerSchema.Tag}";
    }

    private static string ToJValueString(object val)
    {
        return JsonConvert.SerializeObject(val);
    }

    private GenericReader<GenericRecord> GetGenericDatumReader(int writerId, Schema writerSchema)
    {
        if (!_readerCache.TryGetValue(Schema.Type.Record, out var writerIdCache))
        {
            writerIdCache = new Dictionary<int, object>();
            _readerCache.Add(Schema.Type.Record, writerIdCache);
        }

        // Lookup is by writer id alone within the bucket, so a later call with the same id but a
        // different schema gets the reader built for the first schema.
        if (!writerIdCache.TryGetValue(writerId, out var reader))
        {
            reader = new GenericReader<GenericRecord>(writerSchema, writerSchema);
            writerIdCache.Add(writerId, reader);
        }

        return (GenericReader<GenericRecord>) reader;
    }

    private SpecificDatumReader<T> GetSpecificDatumReader<T>(
        int writerId, Schema writerSchema)
    {
        // Buckets by the schema's own tag, so the Record bucket and, for example, the Int bucket
        // stay apart even when they share a writer id.
        if (!_readerCache.TryGetValue(writerSchema.Tag, out var writerIdCache))
        {
            writerIdCache = new Dictionary<int, object>();
            _readerCache.Add(writerSchema.Tag, writerIdCache);
        }

        if (!writerIdCache.TryGetValue(writerId, out var reader))
        {
            reader = new SpecificDatumReader<T>(writerSchema, writerSchema);
            writerIdCache.Add(writerId, reader);
        }

        // The cast holds because ReadPrimitiveJson always pairs a given tag with the same T.
        return (SpecificDatumReader<T>) reader;
    }
}
