/*
 * Records a queued move of a folder as a pending-write payload. PendingFolderOverlay reads only
 * IntoFolderId from it to set the folder's future parent.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>
/// An offline move of a folder under another folder, or to the root.
/// </summary>
/// <param name="FromParentFolderId">The folder it is currently in, or null for a root.</param>
/// <param name="IntoFolderId">The folder to move it into, or null to move it to a root folder.</param>
public sealed record FolderMoveWrite(int? FromParentFolderId, int? IntoFolderId)
: IPendingWritePayload
{
    /// <summary>
    /// The kind is fixed by the record type, so it always matches the payload.
    /// </summary>
    public PendingWriteKind Kind => PendingWriteKind.FolderMove;
}
