/*
 * Carries a queued send's draft id and message id as its pending-write payload, always reporting
 * the Send kind.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/**
 * <summary>
 *   The <see cref="PendingWrite.Payload"/> of a queued send - what the worker needs besides the
 *   subject to hand the draft to the transport: the draft and the message id it is sent under.
 * </summary>
 */
public sealed record SendWrite(Guid DraftId, string MessageId) : IPendingWritePayload
{
    public PendingWriteKind Kind => PendingWriteKind.Send;
}
