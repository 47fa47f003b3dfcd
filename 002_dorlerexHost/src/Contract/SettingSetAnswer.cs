/*
 * Models the reply to a setting change as JSON tagged by "kind": "written" carries the key and
 * stored value, and "refused" carries a message.
 */
namespace dorlerex.Host.Contract;

using System.Text.Json.Serialization;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Written), "written")]
[JsonDerivedType(typeof(Refused), "refused")]
public abstract record SettingSetAnswer
{
    public sealed record Written(string Key, SettingValueView Value) : SettingSetAnswer;

    public sealed record Refused(string Message) : SettingSetAnswer;
}
