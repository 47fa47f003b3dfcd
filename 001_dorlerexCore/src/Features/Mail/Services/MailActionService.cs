/*
 * Carries out mail list commands on messages. Each public command resolves the chosen keys to
 * placements through the list session and hands the write to MailQueueWriter. It then rereads
 * every open list and answers with one sentence, plus an undo offer for moves. Moves, permanent
 * deletes and undos run as turns on one SerialQueue owned by this instance. Each caller waits on a
 * TaskCompletionSource that its turn completes with the answer or a MailActionException. Targeting
 * honours the caller's cancellation token, but every write runs with CancellationToken.None, so
 * the caller cannot cut a started write short.
 */
using Microsoft.Extensions.Logging;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Notifications;
using dorlerex.Shared.Data;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Reports what went wrong in words that fit where they will be read.
/// </summary>
public sealed class MailActionException(string message, Exception? innerException = null)
    : Exception(message, innerException);

/// <summary>
/// Answers what a mail command did, as one line of words.
/// </summary>
public sealed record MailActionAnswer(string Text, RecentMove? Undo);

/// <summary>
/// Carries out what the mail lists ask of a message, through <see cref="MailListSessions"/>.
/// </summary>
/// <remarks>
/// Turns run one at a time and in the order they were asked, through
/// <see cref="SerialQueue"/>. Two turns touching the same folder raced
/// otherwise; a second turn starts only after the first has read the
/// folder again, so it plans against settled data.
/// </remarks>
public sealed class MailActionService
{
    private readonly MailListSessions m_lists;
    private readonly MailQueueWriter m_writes;
    private readonly UndoOffers m_offers;
    /// <summary>
    /// Created here rather than injected, so the one-at-a-time order holds for the commands of this
    /// instance.
    /// </summary>
    private readonly SerialQueue m_turns;
    private readonly ILogger<MailActionService> m_logger;

    public MailActionService(
        MailListSessions lists,
        MailQueueWriter writes,
        UndoOffers offers,
        ILogger<SerialQueue> queueLogger,
        ILogger<MailActionService> logger)
    {
        m_lists = lists;
        m_writes = writes;
        m_offers = offers;
        m_turns = new SerialQueue(queueLogger);
        m_logger = logger;
    }

    /// <summary>Sets or clears <paramref name="flag"/> on the chosen messages, then reads every open list again.</summary>
    public async Task<MailActionAnswer> FlagAsync(
        int listId,
        IReadOnlyList<string> keys,
        MailMessageFlags flag,
        bool set,
        CancellationToken cancellationToken = default)
    {
        // FlagTargetAsync uses the caller's token. An empty Written list means none of the keys
        // still maps to a stored placement, so the lists are reread before that is reported.
        var target = await m_lists.Get(listId).FlagTargetAsync(keys, cancellationToken);
        if (target.Written.Count == 0)
        {
            await RereadListsAsync();
            throw new MailActionException("Diese Nachricht liegt nicht mehr auf dem Server. Bitte aktualisieren (F5).");
        }

        int queued;
        try
        {
            // The returned count is how many placements were actually queued. It can be zero even
            // when Written was not empty, which is checked after the reread below.
            queued = await m_writes.FlagAsync(target.Written, flag, set, CancellationToken.None);
        }
        catch (Exception ex)
        {
            m_logger.LogWarning(ex, "Queuing {Flag} for {Count} placement(s) failed", flag, target.Written.Count);
            await RereadListsAsync();
            throw new MailActionException(MailFlagWords.Failure(flag, ex), ex);
        }

        // Rereading comes before the zero check so the lists match the server whichever way the
        // command ends.
        await RereadListsAsync();
        if (queued == 0)
        {
            throw new MailActionException("Diese Nachricht liegt nicht mehr auf dem Server. Bitte aktualisieren (F5).");
        }

        // Flag changes never offer an undo.
        return new MailActionAnswer(
            MailFlagWords.Said(flag, set, target.IsOneConversation, target.Written.Count),
            Undo: null);
    }

    /// <summary>
    /// Moves the chosen messages to the archive folder.
    /// </summary>
    public Task<MailActionAnswer> ArchiveAsync(int listId, IReadOnlyList<string> keys, CancellationToken cancellationToken = default)
        => MoveToAsync(listId, keys, MailMoveVerb.Archive, MailActionReach.ThisViewOnly, cancellationToken);

    /// <summary>Moves the chosen messages to the trash folder.</summary>
    public Task<MailActionAnswer> TrashAsync(int listId, IReadOnlyList<string> keys, CancellationToken cancellationToken = default)
        => MoveToAsync(listId, keys, MailMoveVerb.Trash, MailActionReach.Everywhere, cancellationToken);

    /// <summary>Moves the chosen messages back out of where they were moved.</summary>
    public Task<MailActionAnswer> RestoreAsync(int listId, IReadOnlyList<string> keys, CancellationToken cancellationToken = default)
        => MoveToAsync(listId, keys, MailMoveVerb.Restore, MailActionReach.ThisViewOnly, cancellationToken);

    /// <summary>Moves the chosen messages to a chosen folder.</summary>
    public Task<MailActionAnswer> FileAsync(
        int listId, IReadOnlyList<string> keys, MailFolderTarget target, CancellationToken cancellationToken = default)
        => MoveToAsync(listId, keys, MailMoveVerb.File(target), MailActionReach.ThisViewOnly, cancellationToken);

    /// <summary>Removes the chosen messages from the server.</summary>
    public Task<MailActionAnswer> DeleteForeverAsync(int listId, IReadOnlyList<string> keys, CancellationToken cancellationToken = default)
        => RunAsync(
            listId, keys, MailMoveVerb.DeleteForever, MailActionReach.Everywhere,
            async placementIds => MailMoveOutcome.Deleted(await m_writes.DeleteForeverAsync(placementIds, CancellationToken.None)),
            offersUndo: false,
            cancellationToken);

    /// <summary>Takes one chosen move back, wherever it was done.</summary>
    public async Task<MailActionAnswer> UndoAsync(int? undoId)
    {
        // RunContinuationsAsynchronously stops SetResult, called inside the queued turn, from
        // running this caller's continuation inline. Running it inline would keep the turn busy
        // with the caller's work.
        var answered = new TaskCompletionSource<MailActionAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Undo goes through the same queue as moves, so it starts only after every earlier move
        // has written and reread the lists.
        await m_turns.EnqueueAsync(() => TakeBackAsync(undoId, answered));
        return await answered.Task;
    }

    /// <summary>
    /// Every move writes with MoveAsync toward verb.Destination and offers an undo. Only the reach
    /// differs between the public commands: Trash uses Everywhere and the rest use ThisViewOnly.
    /// </summary>
    private Task<MailActionAnswer> MoveToAsync(
        int listId,
        IReadOnlyList<string> keys,
        MailMoveVerb verb,
        MailActionReach reach,
        CancellationToken cancellationToken)
        => RunAsync(
            listId,
            keys,
            verb,
            reach,
            placementIds => m_writes.MoveAsync(placementIds, verb.Destination, CancellationToken.None),
            offersUndo: true,
            cancellationToken);

    private async Task<MailActionAnswer> RunAsync(
        int listId,
        IReadOnlyList<string> keys,
        MailMoveVerb verb,
        MailActionReach reach,
        Func<IReadOnlyList<int>, Task<MailMoveOutcome>> write,
        bool offersUndo,
        CancellationToken cancellationToken)
    {
        // Targeting runs before queuing, outside the turn, with the caller's token. When nothing
        // is written, the answer is the NotInView shortfall text, no write is queued and no lists
        // are reread.
        var target = await m_lists.Get(listId).TargetAsync(keys, reach, cancellationToken);
        if (target.Written.Count == 0)
        {
            return new MailActionAnswer(
                MailMoveWords.Nothing(verb.NothingDone, verb.Destination, MailMoveShortfallFlags.NotInView),
                Undo: null);
        }

        var answered = new TaskCompletionSource<MailActionAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The turn captures the target already resolved here. The caller resumes only when the
        // turn sets answered.
        await m_turns.EnqueueAsync(() => QueueAsync(target, verb, write, offersUndo, answered));
        return await answered.Task;
    }

    /// <summary>
    /// Runs one command's write and turns its outcome into something
    /// worth saying. The queue runs this only once no earlier command is
    /// still working, so it plans against settled data.
    /// </summary>
    private async Task QueueAsync(
        MailGestureTarget target,
        MailMoveVerb verb,
        Func<IReadOnlyList<int>, Task<MailMoveOutcome>> write,
        bool offersUndo,
        TaskCompletionSource<MailActionAnswer> answered)
    {
        MailMoveOutcome outcome;
        try
        {
            // write receives target.Written as the placement ids. For moves it is MoveAsync; for
            // DeleteForeverAsync it is MailMoveOutcome.Deleted wrapping the delete count.
            outcome = await write(target.Written);
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "{What}", verb.Logged);
            await RereadListsAsync();
            // The failure reaches the waiting caller through answered instead of being thrown, so
            // the queued turn itself completes normally.
            answered.SetException(new MailActionException(MailMoveWords.Failure(verb.Failed, ex), ex));
            return;
        }

        await RereadListsAsync();
        // Zero moved means no placement changed, so the answer explains the shortfall from
        // outcome.Shortfall and carries no undo.
        if (outcome.Moved == 0)
        {
            answered.SetResult(new MailActionAnswer(
                MailMoveWords.Nothing(verb.NothingDone, verb.Destination, outcome.Shortfall),
                Undo: null));
            return;
        }

        // Only commands with offersUndo register the outcome with m_offers. DeleteForeverAsync
        // passes false, so its answer never carries an undo.
        var undo = offersUndo ? m_offers.Offer(outcome) : null;
        answered.SetResult(new MailActionAnswer(verb.Said(outcome, target.IsOneConversation), undo));
    }

    /// <summary>Takes one move back on the queue and turns the outcome into an answer.</summary>
    private async Task TakeBackAsync(int? undoId, TaskCompletionSource<MailActionAnswer> answered)
    {
        try
        {
            // undoId may be null; m_offers decides which move that takes back.
            var said = await m_offers.TakeBackAsync(undoId, CancellationToken.None);
            await RereadListsAsync();
            answered.SetResult(new MailActionAnswer(said, Undo: null));
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Taking move {UndoId} back failed", undoId);
            await RereadListsAsync();
            // Both branches reread the lists, so an undo that fails still leaves the open lists
            // matching the server.
            answered.SetException(new MailActionException(FailureText.Quoting("Rückgängig fehlgeschlagen", ex.Message), ex));
        }
    }

    /// <summary>
    /// Re-reads every open list after a command wrote.
    /// Best-effort: a failure is logged and the command's answer stands.
    /// </summary>
    private async Task RereadListsAsync()
    {
        try
        {
            // Because this method never throws, callers can reread inside their catch blocks
            // without masking the original failure.
            await m_lists.RereadAllAsync();
        }
        catch (Exception ex)
        {
            m_logger.LogWarning(ex, "Reading the open lists again after a write failed");
        }
    }
}
