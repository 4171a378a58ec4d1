/*
 * Converts JSON text into an Avro value shaped by a schema string, without any shared state. A
 * primitive top-level schema yields a plain CLR value, and any other root is treated as a record
 * and yields a GenericRecord. Each record field is looked up by name in the JSON object and
 * converted recursively by ConvertToValue, which dispatches on the schema tag into records,
 * arrays, maps, unions, enums, fixed and logical types. Unions are resolved by trial conversion,
 * catching each branch's exception. Bytes and decimals are read from JSON arrays of numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avro;
using Avro.Generic;
using Avro.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KafkaMagic.Core.Connector
{
    public static class AvroRecordBuilder
    {
        public static object BuildGenericRecord(string dataJson, string schema)
        {
            // The schema text is parsed again on every call; nothing is cached between calls.
            var root = Schema.Parse(schema);
            // For a primitive schema the JSON text is a bare value such as true, 42 or "abc", not
            // an object.
            if (root is PrimitiveSchema primitiveSchema)
            {
                switch (primitiveSchema.Tag)
                {
                    case Schema.Type.Boolean:
                        return JsonConvert.DeserializeObject<bool>(dataJson);
                    case Schema.Type.Int:
                        // Newtonsoft returns a long for a JSON integer and a double for a
                        // fraction, so Convert narrows the value: 42 becomes 42L and then 42. A
                        // fraction is rounded to even (2.5 gives 2), and an out-of-range number
                        // throws OverflowException.
                        return Convert.ToInt32(JsonConvert.DeserializeObject(dataJson));
                    case Schema.Type.Long:
                        return Convert.ToInt64(JsonConvert.DeserializeObject(dataJson));
                    case Schema.Type.Float:
                        return Convert.ToSingle(JsonConvert.DeserializeObject(dataJson));
                    case Schema.Type.Double:
                        return Convert.ToDouble(JsonConvert.DeserializeObject(dataJson));
                    case Schema.Type.Bytes:
                        // The bytes must be written as a JSON array of numbers, for example
                        // [104,105] for two bytes.
                        return MakeBytesArray((JToken)JsonConvert.DeserializeObject(dataJson));
                    case Schema.Type.String:
                        // Date parsing is off, so a date-like string stays the string it was.
                        return (string)JsonConvert.DeserializeObject(dataJson, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                    // Null and any other tag that reaches here produce null.
                    default:
                        return null;
                }
            }

            // A non-primitive root must be a record schema and the JSON must be an object. The
            // literal null deserializes to null, and every field then becomes null.
            var jObj = (JObject)JsonConvert.DeserializeObject(dataJson, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            return MakeGenericRecord(jObj, root);
        }

        /// <summary>
        /// Fields are added in schema order. JSON properties that the schema lacks are ignored, and
        /// a field missing from the JSON becomes null because schema default values are never
        /// consulted.
        /// </summary>
        private static GenericRecord MakeGenericRecord(JObject jObj, Schema schema)
        {
            GenericRecord record = new GenericRecord((RecordSchema)schema);
            foreach (var field in ((RecordSchema)schema).Fields)
            {
                var val = ToRecordFieldValue(field, jObj);
                record.Add(field.Name, val);
            }
            return record;
        }

        private static object ToRecordFieldValue(Field fld, JObject jObj)
        {
            if (jObj == null)
            {
                return null;
            }

            // The JSON property must match the Avro field name exactly.
            if (jObj.TryGetValue(fld.Name, out var jToken))
            {
                return ConvertToValue(jToken, fld.Name, fld.Schema);
            }
            return null;
        }

        private static object ConvertToValue(JToken val, string fldName, Schema fldSchema)
        {
            // The tag may be replaced below by a logical type's base tag, while fldSchema itself
            // stays the LogicalSchema.
            var fldSchemaType = fldSchema.Tag;

            // Check if we got logical type
            if (fldSchemaType == Schema.Type.Logical)
            {
                var logicalSchema = (LogicalSchema)fldSchema;
                // A decimal is read from the JSON as its raw byte array, not as a JSON number, and
                // the logical type turns those bytes into its value.
                if (logicalSchema.LogicalType is Avro.Util.Decimal)
                {
                    byte[] bytes = MakeBytesArray(val);
                    return logicalSchema.LogicalType.ConvertToLogicalValue(bytes, logicalSchema);
                }
                if (logicalSchema.LogicalType is Date)
                {
                    // A date arrives as an int day count, and the time and timestamp cases below
                    // take an int or long count of their unit.
                    return logicalSchema.LogicalType.ConvertToLogicalValue(val?.Value<int>(), logicalSchema);
                }
                if (logicalSchema.LogicalType is TimeMillisecond)
                {
                    return logicalSchema.LogicalType.ConvertToLogicalValue(val?.Value<int>(), logicalSchema);
                }
                if (logicalSchema.LogicalType is TimeMicrosecond)
                {
                    return logicalSchema.LogicalType.ConvertToLogicalValue(val?.Value<long>(), logicalSchema);
                }
                if (logicalSchema.LogicalType is TimestampMillisecond || logicalSchema.LogicalType is TimestampMicrosecond)
                {
                    return logicalSchema.LogicalType.ConvertToLogicalValue(val?.Value<long>(), logicalSchema);
                }
                if (logicalSchema.LogicalType is Uuid)
                {
                    return logicalSchema.LogicalType.ConvertToLogicalValue(val?.Value<string>(), logicalSchema);
                }

                // A logical type not matched above is converted as its underlying type.
                fldSchemaType = logicalSchema.BaseSchema.Tag;
            }

            // Check schema type
            switch (fldSchemaType)
            {
                case Schema.Type.Null: return null;
                case Schema.Type.Boolean: return val?.Value<bool>();
                // Value<T> converts with rounding, so the JSON 1.5 read as int gives 2. For that
                // reason FromUnionSchema tries integer branches last for fractions.
                case Schema.Type.Int: return val?.Value<int>();
                case Schema.Type.Long: return val?.Value<long>();
                case Schema.Type.Float: return val?.Value<float>();
                case Schema.Type.Double: return val?.Value<double>();
                case Schema.Type.String: return val?.Value<string>();
                case Schema.Type.Bytes: return MakeBytesArray(val);
                // A logical schema over fixed is unwrapped to its FixedSchema, because
                // GenericFixed needs the fixed schema itself.
                case Schema.Type.Fixed: return new GenericFixed((FixedSchema)((fldSchema as LogicalSchema)?.BaseSchema ?? fldSchema), MakeBytesArray(val));
                // A nested record needs a JSON object; any other token makes the cast throw, which
                // inside a union moves on to the next branch.
                case Schema.Type.Record: return MakeGenericRecord((JObject)val, fldSchema);
                case Schema.Type.Union: return FromUnionSchema(val, fldName, (UnionSchema)fldSchema);
                // The enum symbol is taken from the JSON string as written.
                case Schema.Type.Enumeration: return new GenericEnum((EnumSchema)fldSchema, val?.Value<string>());
                case Schema.Type.Array: return MakeGenericArray(val, fldSchema);
                case Schema.Type.Map: return MakeGenericMap(val, fldSchema);
                case Schema.Type.Error:
                default:
                    return null;
            }
        }

        /// <summary>
        /// Tries each non-null branch in schema order and returns the first that converts without
        /// throwing, so branch order decides the result. For example, in ["null","int","string"]
        /// the value 5 becomes an int. A branch that would change the value, int or long for a
        /// fraction and boolean for a number, is tried last: ["long","double"] keeps 1.5.
        /// </summary>
        private static object FromUnionSchema(JToken val, string fldName, UnionSchema unionSchema)
        {
            // explicitly check if we can handle any of the non-null schemas.
            var schemas = unionSchema.Schemas.Where(s => s.Tag != Schema.Type.Null)
                .OrderBy(s => val?.Type == JTokenType.Float && val.Value<double>() % 1 != 0 && (s.Tag == Schema.Type.Int || s.Tag == Schema.Type.Long)
                    || s.Tag == Schema.Type.Boolean && (val?.Type == JTokenType.Integer || val?.Type == JTokenType.Float));
            // Keeps the last branch's exception so that the final error can carry its message and
            // inner exception.
            Exception lastError = null;
            foreach (var subSchema in schemas) 
            {
                try
                {
                    // Returns on the first success, so a branch that converts without throwing
                    // wins even when a later branch would fit better.
                    return ConvertToValue(val, fldName, subSchema);
                }
                catch (Exception ex)
                {
                    // failed, go on to the next option.
                    lastError = ex;
                }
            }

            // did not succeed with any of the provided schemes: a null value is written as null
            // where the union allows it; any other value is an error, not dropped.
            bool isNull = val == null || val.Type == JTokenType.Null;
            // A JSON null token and a missing C# token are treated alike here.
            if (isNull && unionSchema.Schemas.Any(s => s.Tag == Schema.Type.Null))
            {
                return null;
            }
            throw new ApplicationException(isNull ? $"Field '{fldName}' can't be null." : $"Field '{fldName}' doesn't match its union schema. {lastError?.Message}", lastError);
        }

        /// <summary>
        /// Map values are converted by the map's value schema, as array items are by theirs.
        /// </summary>
        private static IDictionary<string, object> MakeGenericMap(JToken val, Schema schema)
        {
            // Any token that is not a JSON object, including null, gives a null map rather than an
            // error.
            var jObj = val as JObject;
            if (jObj == null || val.Type != JTokenType.Object)
            {
                return null;
            }

            // Keys are the JSON property names, which JObject holds once each.
            return jObj.Properties().ToDictionary(
                    p => p?.Name,
                    p => ConvertToValue(p.Value, p.Name, ((MapSchema)schema).ValueSchema));
        }

        /// <summary>
        /// The result is a plain object[], not an Avro array type, and each item is converted by
        /// the item schema.
        /// </summary>
        private static object MakeGenericArray(JToken val, Schema avroSchema)
        {
            var aSchema = (ArraySchema)avroSchema;
            // A token that is not a JSON array makes this cast throw.
            JArray inJArr = (JArray)val;

            List<object> convertedArr = new List<object>();
            foreach (var item in inJArr)
            {
                // The "arrayItem" name only appears in union error messages for items.
                convertedArr.Add(ConvertToValue(item, "arrayItem", aSchema.ItemSchema));
            }

            return convertedArr.ToArray();
        }

        /// <summary>
        /// Null in gives null out. Otherwise the token must be a JSON array whose elements fit in a
        /// byte (0 to 255); a larger element makes the conversion throw.
        /// </summary>
        private static byte[] MakeBytesArray(JToken val)
        {
            if (val == null)
            {
                return null;
            }

            JArray inJArr = (JArray)val;
            List<byte> bytes = new List<byte>();
            foreach (var bt in inJArr)
            {
                bytes.Add(bt.Value<byte>());
            }

            return bytes.ToArray();
        }
    }
}
