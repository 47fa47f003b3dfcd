/*
 * Records the undoing of a queued message move as a pending-write payload. It carries the message,
 * both folders of that move, and any placement made with it.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>
/// An offline move, put back where it was.
/// </summary>
/// <param name="MessageId">The message moved.</param>
/// <param name="FromFolderId">Where the message was before that move.</param>
/// <param name="MovedToFolderId">Where it went.</param>
/// <param name="CopyPlacementId">
/// The placement made alongside the move, or null when there was none.
/// </param>
public sealed record MoveUndoWrite(
    int MessageId,
    int FromFolderId,
    int MovedToFolderId,
    int? CopyPlacementId = null)
    : IPendingWritePayload
{
    /// <summary>
    /// The kind is fixed by the record type, so it always matches the payload.
    /// </summary>
    public PendingWriteKind Kind => PendingWriteKind.MoveUndo;
}
