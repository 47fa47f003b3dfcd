/*
 * Records a queued move of a message between folders as a pending-write payload. The Bin flag
 * defaults to off and the Message-ID scope to none, so a plain move needs only the two folder ids.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>
/// An offline move of a message between folders.
/// </summary>
/// <param name="SourceFolderId">The folder the message was in when this move was made.</param>
/// <param name="DestinationFolderId">The folder it was moved into.</param>
/// <param name="IntoBin">True when the move is deleting the message into the account's Bin.</param>
/// <param name="EnvelopeMessageId">
/// A Message-ID to scope the move to, or null when it is not scoped.
/// </param>
public sealed record MoveWrite(
    int SourceFolderId,
    int DestinationFolderId,
    bool IntoBin = false,
    string? EnvelopeMessageId = null)
    : IPendingWritePayload
{
    /// <summary>
    /// The kind is constant for every MoveWrite.
    /// </summary>
    public PendingWriteKind Kind => PendingWriteKind.Move;
}
