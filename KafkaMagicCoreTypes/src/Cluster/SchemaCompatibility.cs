/*
 * Lists schema compatibility levels; the string enum converter with EnumMember values makes each
 * serialize to JSON as its upper-case name, such as "FULL_TRANSITIVE", instead of a number.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace KafkaMagic.Core.Types.Cluster;

[JsonConverter(typeof(StringEnumConverter))]
public enum SchemaCompatibility
{
    [EnumMember(Value="NONE")]
    NONE,
    [EnumMember(Value="FORWARD")]
    FORWARD,
    [EnumMember(Value="BACKWARD")]
    BACKWARD,
    [EnumMember(Value="FULL")]
    FULL,
    [EnumMember(Value="BACKWARD_TRANSITIVE")]
    BACKWARD_TRANSITIVE,
    [EnumMember(Value="FORWARD_TRANSITIVE")]
    FORWARD_TRANSITIVE,
    [EnumMember(Value="FULL_TRANSITIVE")]
    FULL_TRANSITIVE
}
