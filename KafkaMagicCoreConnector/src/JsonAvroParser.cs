/*
 * Turns an Avro GenericRecord into a Newtonsoft JSON object and then into its string form.
 * FromGenericRecord walks the record schema's fields, and ToJToken reads each field value and
 * passes it to GetFieldJToken together with the field's schema. GetFieldJToken chooses a
 * conversion from the schema tag. Records, arrays, maps and unions call back into
 * FromGenericRecord or GetFieldJToken, so nested data is converted recursively. Bytes, fixed and
 * decimal values become JSON arrays of byte numbers. The class keeps no state, and every helper is
 * static.
 */
using Avro;
using Avro.Generic;
using KafkaMagic.Core.Types.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace KafkaMagic.Core.Connector
{
    public class JsonAvroParser : IJsonAvroParser
    {
        /// <summary>
        /// A null record gives a null string, because FromGenericRecord returns null and the ?.
        /// operator then skips ToString.
        /// </summary>
        public string ToJsonString(GenericRecord recordValue)
        {
            return FromGenericRecord(recordValue)?.ToString();
        }

        private static JToken ToJToken(Field fld, GenericRecord record)
        {
            // A field that is absent from the record and a field that holds null both return null,
            // so callers cannot tell the two cases apart.
            if (!record.TryGetValue(fld.Name, out var fieldValue))
                return null;

            if (fieldValue == null)
                return null;

            return GetFieldJToken(fieldValue, fld.Schema);
        }

        private static JToken GetFieldJToken(object fieldValue, Schema fldSchema)
        {
            if (fieldValue == null)
                return null;

            var inputSchemaType = fldSchema.Tag;

            // A decimal is turned back into its underlying bytes and emitted as a byte array.
            // Date, time, timestamp and uuid values are turned into their base int, long or string
            // and emitted as a scalar; for example, the date 1970-01-02 becomes the day count 1.
            // Any other logical type falls through to the switch below, using the tag of its base
            // schema.
            if (inputSchemaType == Schema.Type.Logical)
            {
                var logicalSchema = (LogicalSchema)fldSchema;
                if (logicalSchema.LogicalType is Avro.Util.Decimal)
                {
                    return new JArray(((byte[])logicalSchema.LogicalType.ConvertToBaseValue(fieldValue, logicalSchema)).ToList());
                }
                if (logicalSchema.LogicalType is Avro.Util.Date ||
                    logicalSchema.LogicalType is Avro.Util.TimeMillisecond ||
                    logicalSchema.LogicalType is Avro.Util.TimeMicrosecond ||
                    logicalSchema.LogicalType is Avro.Util.TimestampMillisecond ||
                    logicalSchema.LogicalType is Avro.Util.TimestampMicrosecond ||
                    logicalSchema.LogicalType is Avro.Util.Uuid)
                {
                    return ToJValue(logicalSchema.LogicalType.ConvertToBaseValue(fieldValue, logicalSchema));
                }
                else
                {
                    inputSchemaType = logicalSchema.BaseSchema.Tag;
                }
            }
            switch (inputSchemaType)
            {
                // Primitive values are wrapped as they are in a JValue, without checking that the
                // CLR type matches the schema type.
                case Schema.Type.Null:
                case Schema.Type.Boolean:
                case Schema.Type.Int:
                case Schema.Type.Long:
                case Schema.Type.Float:
                case Schema.Type.Double:
                case Schema.Type.String:
                    {
                        return ToJValue(fieldValue);
                    }
                case Schema.Type.Bytes:
                    {
                        // The bytes {1, 255} become [1, 255]. A value that is not a byte[] leaves
                        // the switch and gives null.
                        if (fieldValue is byte[] bytes)
                            return new JArray(bytes.Select(b => b).ToList());
                        break;
                    }
                case Schema.Type.Record:
                case Schema.Type.Union:
                    {
                        // An object[] is treated as the array branch of a union, and a
                        // GenericRecord becomes a nested object. Any other value is tried against
                        // each union branch in turn.
                        if (fieldValue is object[])
                        {
                            return ToJArray(fieldValue as object[], fldSchema);
                        }
                        if (fieldValue is GenericRecord)
                        {
                            return FromGenericRecord(fieldValue as GenericRecord);
                        }
                        return ParseUnion(fieldValue, fldSchema);
                    }
                case Schema.Type.Fixed:
                    {
                        return FromFixedRecord(fieldValue, fldSchema);
                    }
                case Schema.Type.Enumeration:
                    {
                        // The enum is emitted as its symbol text.
                        return ToJValue((fieldValue as GenericEnum).Value);
                    }
                case Schema.Type.Array:
                    {
                        return ToJArray(fieldValue as object[], fldSchema);
                    }
                case Schema.Type.Map:
                    {
                        return ToJDictionary(fieldValue);
                    }
                default:
                    {
                        return null;
                    }
            }

            return null;
        }
        /// <summary>
        /// Copies the value into a buffer of the schema's fixed Size, cutting off longer input and
        /// padding shorter input with zeros. For example, Size 4 with {7, 8} gives [7, 8, 0, 0]. A
        /// schema that is not a FixedSchema, a value of another type, or any other failure is
        /// rethrown as an ApplicationException that names the field and adds the inner message.
        /// </summary>
        private static JToken FromFixedRecord(object fieldValue, Schema fldSchema)
        {
            try
            {
                if (fldSchema is FixedSchema fs)
                {
                    var result = new byte[fs.Size];
                    if (fieldValue is byte[] fv)
                    {
                        if (fv != null && fv.Length > 0)
                        {
                            Array.Copy(fv, 0, result, 0, Math.Min(fv.Length, fs.Size));
                        }
                        return new JArray(result.ToList());
                    }
                    else if (fieldValue is GenericFixed gf)
                    {
                        if (gf.Value != null && gf.Value.Length > 0)
                        {
                            Array.Copy(gf.Value, 0, result, 0, Math.Min(gf.Value.Length, fs.Size));
                        }
                        return new JArray(result.ToList());
                    }
                }
                throw new ApplicationException($"Can't read field {fldSchema?.Name} as Fixed Avro type.");
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Can't read field {fldSchema?.Name} as Fixed Avro type. {ex.Message}");
            }
        }
        /// <summary>
        /// Tries the union's branches in declaration order and returns the first conversion that is
        /// not null. An exception from a branch is swallowed, and the next branch is tried. Because
        /// the primitive cases wrap any value, the first primitive branch wins whenever it is
        /// reached; for example, a union ["int","string"] holding "abc" returns "abc" through the
        /// int branch. If no branch gives a value, the result is null.
        /// </summary>
        private static JToken ParseUnion(object fieldValue, Schema fldSchema)
        {
            var us = (UnionSchema)fldSchema;
            if (us == null)
                return null;

            JToken result = null;

            foreach (var schema in us.Schemas)
            {
                try
                {
                    result = GetFieldJToken(fieldValue, schema);
                    if (result != null)
                        return result;
                }
                catch { }
            }

            return result;
        }
        /// <summary>
        /// Values that are not an IDictionary&lt;string, object&gt; give null. Map keys become JSON
        /// property names, and record values become nested objects.
        /// </summary>
        private static JToken ToJDictionary(object val)
        {
            var dict = val as System.Collections.Generic.IDictionary<string, object>;
            if (dict == null)
                return null;

            var jo = new JObject();
            foreach (var pair in dict)
            {
                if (pair.Value is GenericRecord recVal)
                {
                    jo.Add(pair.Key, FromGenericRecord(recVal));
                }
                else 
                    jo.Add(pair.Key, ToJValue(pair.Value));
            }
            return jo;
        }
        /// <summary>
        /// Each element is converted with the array's item schema. For a union, the first array
        /// branch supplies the item schema. If there is no array branch, or the schema is neither
        /// an array nor a union, the result is null.
        /// </summary>
        private static JToken ToJArray(object[] objArray, Schema fldSchema)
        {
            if (objArray == null)
                return null;

            if (fldSchema is ArraySchema arrSch)
                return new JArray(objArray.Select(r => GetFieldJToken(r, arrSch.ItemSchema)).ToList());
            else if (fldSchema is UnionSchema us)
            {
                Schema uArrSch = us.Schemas.Where(s => s.Tag == Schema.Type.Array).FirstOrDefault();
                if (uArrSch == null)
                    return null;
                return new JArray(objArray.Select(r => GetFieldJToken(r, ((ArraySchema)uArrSch).ItemSchema)).ToList());
            }
            return null;
        }
        private static JToken ToJValue(object val)
        {
            return new JValue(val);
        }
        private static JObject FromGenericRecord(GenericRecord gr)
        {
            if (gr == null)
                return null;

            var jObj = new JObject();
            // Properties are added in the order of the schema's fields, so the JSON follows the
            // schema's field order, not the order in which values were set.
            gr.Schema.Fields.ForEach(fld => jObj.Add(fld.Name, ToJToken(fld, gr)));
            return jObj;
        }
    }
}
