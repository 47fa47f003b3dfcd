/*
 * Answers whether a message's remote content may be shown, from three sources: the remote content
 * setting, a one-off allowance keyed by the message's Message-Id, and a standing answer keyed by
 * the sender's address. LoadAsync reads every stored answer once on the thread pool, fills the two
 * in-memory collections, marks the policy loaded and raises Changed. IsAllowed and
 * CanRememberSender read only those in-memory collections and the settings store, never the
 * database. AllowMessageAsync and AllowSenderAsync update memory first, then write the same answer
 * through a fresh database context on the thread pool.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Settings;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace dorlerex.Core.Features.Mail.Rendering;

/// <summary>The durable answers to remote content questions: per-sender standing answers and
/// per-message allowances.</summary>
/// <remarks>
/// <para>A sender's standing answer is stored by origin, the sender's address, and answers for
/// every later mail from that sender.</para>
/// <para>A message allowance lives in the message row
/// (<see cref="MailMessageEntity.RemoteContent"/>), found by the message's Message-Id.</para>
/// </remarks>
public sealed class RemoteContentPolicy : IRemoteContentPolicy
{
    /// <summary>The answers as stored: every sender's standing answer, and the Message-Id each
    /// message allowance belongs to.</summary>
    private sealed record StoredAnswers(
        IReadOnlyList<RemoteContentDecisionEntity> Standing,
        IReadOnlyList<string> AllowedMessages);

    private readonly IDbContextFactory<MailDbContext> m_databases;
    private readonly ISettingsStore m_settings;
    private readonly BackgroundWork m_background;
    private readonly ILogger<RemoteContentPolicy> m_logger;

    /// <summary>
    /// Stays false until LoadAsync has merged the stored answers; while false, the blanket setting
    /// is ignored and no per-sender option is offered.
    /// </summary>
    private bool m_loaded;
    /// <summary>
    /// Keyed by origin as built by SenderOrigin; origins are already lower-cased there, so the
    /// case-insensitive comparer only matters for keys taken from storage.
    /// </summary>
    private readonly Dictionary<string, RemoteContentVerdict> m_standing = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Message-Ids are compared case-sensitively, in the form MessageIds.Bare returns.
    /// </summary>
    private readonly HashSet<string> m_allowedMessages = new(StringComparer.Ordinal);

    public RemoteContentPolicy(
        IDbContextFactory<MailDbContext> databases,
        ISettingsStore settings,
        BackgroundWork background,
        ILogger<RemoteContentPolicy> logger)
    {
        m_databases = databases;
        m_settings = settings;
        m_background = background;
        m_logger = logger;
        // Setting changes are routed into this class's own Changed event, so the viewer listens in
        // one place.
        settings.Changed += OnSettingChanged;
    }

    public event EventHandler? Changed;

    private void OnSettingChanged(string key)
    {
        // Other settings cannot change an answer, so they raise nothing.
        if (key != "mail.reading.remoteImages")
        {
            return;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The database read runs on a pool thread; the merge below runs after the await.
        StoredAnswers stored = await m_background.Track(Task.Run(() => ReadOnPoolAsync(cancellationToken), cancellationToken));
        foreach (RemoteContentDecisionEntity decision in stored.Standing)
        {
            // The indexer lets a stored answer replace any in-memory answer for the same origin,
            // so duplicate origins leave the last one read.
            m_standing[decision.Origin] = decision.Verdict;
        }
        foreach (string messageId in stored.AllowedMessages)
        {
            m_allowedMessages.Add(messageId);
        }
        // The flag is set only after both collections are filled, and Changed follows so the open
        // message is asked again.
        m_loaded = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    /// <remarks>Whether remote content is blanket-allowed by the setting is only consulted once
    /// the stored answers have been read.</remarks>
    public bool IsAllowed(MimeMessage message)
    {
        // Before loading, this check is skipped, so a message can still be allowed below by an
        // answer given earlier in the session.
        if (m_loaded && RemoteContentBlanket.AllowsAll(m_settings))
        {
            return true;
        }
        // Stored ids go through the same MessageIds.Bare call when loaded, so both sides compare
        // in one form.
        string? messageId = MessageIds.Bare(message.MessageId);
        if (messageId is { Length: > 0 } && m_allowedMessages.Contains(messageId))
        {
            return true;
        }
        string? origin = SenderOrigin(message);
        // Only an Allow verdict opens content; a stored answer with any other verdict yields
        // false.
        return origin is not null && m_standing.TryGetValue(origin, out RemoteContentVerdict verdict) && verdict == RemoteContentVerdict.Allow;
    }

    /// <inheritdoc />
    public bool CanRememberSender(MimeMessage message)
    {
        if (!m_loaded)
        {
            return false;
        }
        string? origin = SenderOrigin(message);
        return origin is not null && !m_standing.ContainsKey(origin);
    }

    /// <summary>"Show remote content for this message": the single yes this message gets.</summary>
    /// <remarks>Keyed by the Message-Id rather than by the row's id or uid. The in-memory answer
    /// is taken before the store catches up. A message without a Message-Id gets no answer.</remarks>
    public async Task AllowMessageAsync(MimeMessage message, CancellationToken cancellationToken = default)
    {
        string? messageId = MessageIds.Bare(message.MessageId);
        // A null or empty id returns without changing memory or storage.
        if (messageId is not { Length: > 0 })
        {
            return;
        }
        m_allowedMessages.Add(messageId);
        await m_background.Track(Task.Run(() => KeepMessageOnPoolAsync(messageId, cancellationToken), cancellationToken));
    }

    /// <summary>"Always allow from this sender": the standing answer for this sender.</summary>
    /// <remarks>Replaces an existing answer rather than adding a second.</remarks>
    public async Task AllowSenderAsync(MimeMessage message, CancellationToken cancellationToken = default)
    {
        string? origin = SenderOrigin(message);
        if (origin is null)
        {
            return;
        }
        m_standing[origin] = RemoteContentVerdict.Allow;
        await m_background.Track(Task.Run(() => KeepSenderOnPoolAsync(origin, cancellationToken), cancellationToken));
    }

    /// <summary>The identity a standing answer is about: the address of the first From mailbox.
    /// A message with no such address gets no standing answer.</summary>
    public static string? SenderOrigin(MimeMessage message)
    {
        string? address = message.From.Mailboxes.FirstOrDefault()?.Address;
        return string.IsNullOrEmpty(address) ? null : "email=" + address.ToLowerInvariant();
    }

    /// <summary>Reads every stored answer; runs on the thread pool.</summary>
    /// <remarks>The blanket is not here: it is one of the settings, and reading it is the
    /// settings store's job.</remarks>
    private async Task<StoredAnswers> ReadOnPoolAsync(CancellationToken cancellationToken)
    {
        // Each pool call creates its own context and disposes it on return, so no context is
        // shared between threads.
        await using MailDbContext database = await m_databases.CreateDbContextAsync(cancellationToken);
        List<RemoteContentDecisionEntity> standing = await database.RemoteContentDecisions.AsNoTracking().ToListAsync(cancellationToken);
        // Only rows holding an Allow verdict and a Message-Id are read back as allowances.
        List<string> allowedMessages = await database.MailMessages.AsNoTracking()
            .Where(row => row.RemoteContent == RemoteContentVerdict.Allow && row.EnvelopeMessageId != null)
            .Select(row => row.EnvelopeMessageId!)
            .ToListAsync(cancellationToken);
        m_logger.LogDebug("Read {Origins} standing answer(s) and {Messages} allowed message(s) (pool thread {OnPool})",
            standing.Count, allowedMessages.Count, Thread.CurrentThread.IsThreadPoolThread);
        // Ids may be stored bracketed or bare; they are normalised here to match what IsAllowed
        // looks up.
        return new StoredAnswers(standing, [.. allowedMessages.Select(MessageIds.Bare)]);
    }

    /// <summary>Keeps the yes to one message; runs on the thread pool.</summary>
    /// <remarks>Written to every row carrying the Message-Id, bare or bracketed, not by primary
    /// key.</remarks>
    private async Task KeepMessageOnPoolAsync(string id, CancellationToken cancellationToken)
    {
        // For id "abc@host" this matches rows holding "abc@host" or "<abc@host>".
        string bracketed = "<" + id + ">";
        await using MailDbContext database = await m_databases.CreateDbContextAsync(cancellationToken);
        // ExecuteUpdateAsync runs one UPDATE in the database without loading rows, and returns how
        // many rows it changed.
        int written = await database.MailMessages
            .Where(row => row.EnvelopeMessageId == id || row.EnvelopeMessageId == bracketed)
            .ExecuteUpdateAsync(row => row.SetProperty(m => m.RemoteContent, RemoteContentVerdict.Allow), cancellationToken);
        // With no matching row, the allowance lasts only in memory for this session and is gone
        // after the next load.
        if (written == 0)
        {
            m_logger.LogWarning("The yes to message {MessageId} could not be kept: no row carries that Message-Id", id);
        }
        m_logger.LogDebug("Kept the yes to message {MessageId} on {Written} row(s) (pool thread {OnPool})", id, written, Thread.CurrentThread.IsThreadPoolThread);
    }

    /// <summary>Keeps a yes to one sender's mail; runs on the thread pool.</summary>
    /// <remarks>Keyed by origin: re-allowing the same sender rewrites the same row rather than
    /// stacking a second answer onto it.</remarks>
    private async Task KeepSenderOnPoolAsync(string origin, CancellationToken cancellationToken)
    {
        await using MailDbContext database = await m_databases.CreateDbContextAsync(cancellationToken);
        // The row is tracked, so changing its verdict below is picked up by SaveChangesAsync.
        RemoteContentDecisionEntity? decision = await database.RemoteContentDecisions
            .FirstOrDefaultAsync(row => row.Origin == origin, cancellationToken);
        if (decision is null)
        {
            database.RemoteContentDecisions.Add(new RemoteContentDecisionEntity { Origin = origin, Verdict = RemoteContentVerdict.Allow });
        }
        else
        {
            decision.Verdict = RemoteContentVerdict.Allow;
        }
        // Saves either the new row or the changed verdict, whichever branch ran.
        await database.SaveChangesAsync(cancellationToken);
        m_logger.LogDebug("Kept the yes to {Origin} (pool thread {OnPool})", origin, Thread.CurrentThread.IsThreadPoolThread);
    }
}
