/*
 * Carries out queued draft writes (saving a draft's server copy, deleting it, or sending it) and
 * reports each one as landed. Saves are counted per draft under a lock, so ServerCopyWriting fires
 * true only when the first overlapping write of a draft starts and false only when the last one
 * ends. CopiesBeingWritten takes a snapshot of the drafts counted at that moment. A send then
 * queues an answered flag for the placement it reports, and a failure to queue that flag is logged
 * instead of thrown.
 */
using dorlerex.Core.Common.Writes;
using dorlerex.Shared.Data;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// The work done in place of writing a draft: what a row that saves, discards or sends one covers.
public sealed class DraftWriteCarrier(
    ComposeDrafts drafts,
    DraftService service,
    LocalDrafts local,
    MailQueueWriter messages,
    ILogger<DraftWriteCarrier> logger)
{
    /// <summary>
    /// For each draft, the number of server-copy writes running now. A draft is a key only while
    /// its count is at least one.
    /// </summary>
    private readonly Dictionary<Guid, int> m_carries = [];
    /// <summary>
    /// Every read and change of m_carries happens under this lock, and the event is raised while
    /// the lock is held, so listeners see starts and stops in the order the counts changed.
    /// </summary>
    private readonly Lock m_gate = new();

    /// A draft's server copy starts (true) or stops (false) being written by this carrier, so a
    /// window that owns the draft does not write it a second time at once.
    public event Action<Guid, bool>? ServerCopyWriting;

    /// Carries out one pending write. Throws for a row whose payload names no draft. The returned
    /// subject, when there is one, is one that may interest the platform once the write landed.
    public async Task<WriteOutcome> CarryOutAsync(
        PendingWriteRow row,
        Guid draftId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);

        // The payload's type alone picks the write. The draftId argument is used by saves and
        // deletes, but not by sends.
        switch (row.Payload)
        {
            case DraftSaveWrite:
                await WriteServerCopyAsync(draftId, cancellationToken);
                // Only a save reports a landed subject, built from the row's account and subject.
                // Deletes and sends report none.
                return new WriteOutcome.Landed(new LandedSubject(row.AccountId, row.Subject));

            case DraftDeleteWrite delete: // Destroy the server copy, if it ever got one
                // Whether the draft is still held locally is read when the write runs.
                await service.DeleteAsync(delete.ToCopy(), DraftPresence.Of(await local.GetAsync(draftId, cancellationToken)), cancellationToken);
                return new WriteOutcome.Landed(null);

            // Ships the queued draft; what the send placed gets its answered flag queued.
            case SendWrite send:
                await SendAsync(send, cancellationToken);
                return new WriteOutcome.Landed(null);

            default:
                // Any payload kind other than the three above ends here, with an ArgumentException
                // that names the row.
                throw new ArgumentException($"Row {row.Id} is a {row.Payload.Kind} on {row.Subject}, which names a draft.", nameof(row));
        }
    }

    // The answered flag is the second write a send is for: the message is what the person said,
    // and the flag is housekeeping on the original. A flag that could not be queued is logged
    // rather than failing the send.
    private async Task SendAsync(
        SendWrite send,
        CancellationToken cancellationToken)
    {
        // A null placement means there is nothing to flag, so the method returns right after the
        // send.
        int? placement = await drafts.SendQueuedAsync(send, cancellationToken);

        if (placement is not { } placementId)
            return;

        try
        {
            await messages.FlagAsync(
                [ placementId ],
                MailMessageFlags.Answered,
                true,
                cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Only non-cancellation failures reach this log. A cancellation still propagates to
            // the caller, even after the message went out.
            logger.LogWarning(
                e,
                "Could not queue message {PlacementId} as answered",
                placementId);
        }
    }

    /// Writes the draft's server copy, and tells listeners while it does: the window that owns the
    /// draft would otherwise write a copy of its own at the same time.
    private async Task WriteServerCopyAsync(Guid draftId, CancellationToken cancellationToken)
    {
        try
        {
            // EndCarry sits in the finally block, so the count comes back down even when the write
            // throws or is cancelled. Without it, the draft would stay listed as being written.
            StartCarry(draftId);
            await drafts.WriteServerCopyAsync(draftId, cancellationToken);
        }
        finally
        {
            EndCarry(draftId);
        }
    }

    private void StartCarry(Guid draftId)
    {
        using var scope = m_gate.EnterScope();

        // Example: the first write of a draft sets 1 and raises true, and a second overlapping
        // write makes it 2 and raises nothing.
        if (m_carries.GetValueOrDefault(draftId) == 0)
            m_carries[draftId] = 1;
        else
            m_carries[draftId] += 1;

        if (m_carries[draftId] == 1)
            ServerCopyWriting?.Invoke(draftId, true);
    }

    private void EndCarry(Guid draftId)
    {
        using var scope = m_gate.EnterScope();

        // Example: a count of 2 drops to 1 silently, while a count of 1 removes the entry and
        // raises false.
        if (m_carries[draftId] > 1)
            m_carries[draftId] -= 1;
        else
        {
            m_carries.Remove(draftId);
            ServerCopyWriting?.Invoke(draftId, false);
        }
    }

    /// The drafts whose server copy a carrier is writing at this moment.
    public IReadOnlyCollection<Guid> CopiesBeingWritten
    {
        get
        {
            using var scope = m_gate.EnterScope();

            // Copies the keys into a new collection, so callers hold a snapshot that later starts
            // and ends do not change.
            return [ .. m_carries.Keys ];
        }
    }
}
