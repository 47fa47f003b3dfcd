/*
 * A move destination is either an exact folder id or a role looked up in the account, serialized
 * under a kind value of folder or role; write results pair a flag with text.
 */
using System.Text.Json.Serialization;

namespace dorlerex.Host.Contract;

/// <summary>
/// Where a move lands.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(FolderTarget.Folder), "folder")]
[JsonDerivedType(typeof(FolderTarget.ByRole), "role")]
public abstract record FolderTarget
{
    /// <summary>Move by exact folder id.</summary>
    public sealed record Folder(int FolderId) : FolderTarget;

    /// <summary>Move into the account's folder carrying <c>Role</c>.</summary>
    public sealed record ByRole(string Role) : FolderTarget;
}

public sealed record FolderWriteAnswer(
    bool Done,
    string Text);
