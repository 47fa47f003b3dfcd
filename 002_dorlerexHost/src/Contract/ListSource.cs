/*
 * Describes which message list to show as one of five records, serialized with a "kind" property
 * whose value names the variant so System.Text.Json restores the matching subtype.
 */
using System.Text.Json.Serialization;

namespace dorlerex.Host.Contract;

// Tagged source union for the shared list projection. Only schema variants cross the boundary.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Folder), "folder")]
[JsonDerivedType(typeof(Account), "account")]
[JsonDerivedType(typeof(Unified), "unified")]
[JsonDerivedType(typeof(Search), "search")]
[JsonDerivedType(typeof(Outbox), "outbox")]
public abstract record ListSource
{
    public sealed record Folder(int FolderId) : ListSource;

    public sealed record Account(int AccountId, string Role) : ListSource;

    public sealed record Unified(string Role) : ListSource;

    /// <summary>
    /// AccountId is nullable here and in Outbox, unlike in Account.
    /// </summary>
    public sealed record Search(int? AccountId, SearchQuery Query) : ListSource;

    public sealed record Outbox(int? AccountId) : ListSource;
}
