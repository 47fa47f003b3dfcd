/*
 * Command values form a closed set of records that System.Text.Json writes with a "kind" property
 * naming the case, and reading picks the matching record from that tag.
 */
using System.Text.Json.Serialization;

namespace dorlerex.Host.Contract;

/// <summary>
/// A typed value supplied to a command: text, a folder, an optional account, or a filter.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(OfText), "text")]
[JsonDerivedType(typeof(OfFolder), "folder")]
[JsonDerivedType(typeof(OfAccount), "account")]
[JsonDerivedType(typeof(OfFilter), "filter")]
public abstract record CommandValue
{
    public sealed record OfText(string Text) : CommandValue;

    public sealed record OfFolder(FolderTarget Folder) : CommandValue;

    /// <summary>
    /// AccountId may be null, so an "account" value can carry no account at all.
    /// </summary>
    public sealed record OfAccount(int? AccountId) : CommandValue;

    public sealed record OfFilter(string Filter) : CommandValue;
}
