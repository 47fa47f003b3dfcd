/*
 * Builds SendState records for each send phase, pairing the draft id with a phase and its German
 * status text; only Queued can carry a non-zero hold.
 */
using dorlerex.Core.Common.Notifications;
using dorlerex.Core.Common.Sync;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// Der Sendezustand eines Entwurfs mit dem Text, der dazu angezeigt wird
public sealed record SendState(Guid DraftId, SendPhase Phase, string Text, TimeSpan Held);

public static class SendStateRule
{
    public static SendState Queued(Guid draftId, AccountReach reach, TimeSpan held)
        => new(
            DraftId: draftId,
            Phase: SendPhase.Waiting,
            Text: reach == AccountReach.Failed
                ? "Wird gesendet, sobald dorlerex verbunden ist."
                : "Wird gesendet.",
            Held: held);

    /// <summary>
    /// Reuses Queued with Failed reach and no hold, so the phase is Waiting.
    /// </summary>
    public static SendState Deferred(Guid draftId) =>
        Queued(draftId, AccountReach.Failed, held: TimeSpan.Zero);

    public static SendState Landed(Guid draftId) =>
        new(draftId, SendPhase.Sent, Text: "Gesendet.", Held: TimeSpan.Zero);

    public static SendState Refused(Guid draftId, string reason)
    {
        var takenBack = PendingWriteWords.TakenBack(PendingWriteKind.Send);
        // If FailureText.Reason returns null, the taken-back words themselves are quoted with the
        // reason.
        var subject = FailureText.Reason(takenBack) ?? takenBack;

        return new SendState(
            DraftId: draftId,
            Phase: SendPhase.Refused,
            Text: FailureText.Quoting(subject, reason),
            Held: TimeSpan.Zero);
    }
}
