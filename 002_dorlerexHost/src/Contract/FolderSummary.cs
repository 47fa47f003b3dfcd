using System.Text.Json.Serialization;

namespace dorlerex.Host.Contract;

/// <summary>
/// One projected folder entry for a single account, serialized with a <c>kind</c> discriminator.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(FolderSummary.Folder), "folder")]
[JsonDerivedType(typeof(FolderSummary.Unified), "unified")]
[JsonDerivedType(typeof(FolderSummary.Outbox), "outbox")]
public abstract record FolderSummary
{
    /// <summary>
    /// A concrete folder of an account.
    /// </summary>
    public sealed record Folder(
        int FolderId,
        int AccountId,
        string? Role,
        string Name,
        string ServerId,
        string? ParentServerId,
        string? Label,
        int Badge,
        int Unread,
        int Total,
        bool MayChange,
        ListSource Source) : FolderSummary;

    /// <summary>
    /// The virtual cross-account folder for a role.
    /// </summary>
    public sealed record Unified(
        string Role,
        string Label,
        int Badge,
        ListSource Source) : FolderSummary;

    /// <summary>
    /// The local pending-send group.
    /// </summary>
    public sealed record Outbox(
        string Label,
        int Badge,
        ListSource Source) : FolderSummary;
}
