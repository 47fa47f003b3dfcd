/*
 * Delivers, for a placement, its plain text, its parsed MIME tree or its cached raw file. Each
 * public call runs its work on a pool thread with its own database context. Text comes from the
 * stored text row if there is one; otherwise, like the MIME tree, it comes from LoadRawAsync.
 * LoadRawAsync reads the raw store by the message's key, or fetches over IMAP and then stores the
 * file, key, attachment flag, preview and text. After a successful first fetch, later reads stay
 * local; a failed disk write changes nothing, so the next read fetches again.
 */
using System.IO;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Mail;
using MailKit;
using MailKit.Net.Imap;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MimeKit;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
///     Delivers a message's body, from the store when another view already fetched it, from a
///     single round-trip to the server when this is the first one.
/// </summary>
/// <remarks>
///     Each read runs on a pool thread with a database context of its own, so several views
///     can ask at once without sharing one context.
/// </remarks>
public sealed class MessageBodyService
{
    private readonly ImapSessionProvider m_sessions;
    private readonly IRawMessageStore m_rawStore;
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;
    private readonly BackgroundWork m_background;
    private readonly ILogger<MessageBodyService> m_logger;

    /// <summary>
    ///     Creates a service that owns its own database contexts, so concurrent body reads do
    ///     not fight over a shared scoped context.
    /// </summary>
    public MessageBodyService(
        ImapSessionProvider sessions,
        IRawMessageStore rawStore,
        IDbContextFactory<MailDbContext> dbFactory,
        BackgroundWork background,
        ILogger<MessageBodyService> logger)
    {
        m_sessions = sessions;
        m_rawStore = rawStore;
        m_dbFactory = dbFactory;
        m_background = background;
        m_logger = logger;
    }

    /// <summary>
    ///     Reads the sanitized plain-text body of a placement, from the store or over IMAP. Safe
    ///     to call from any thread; the work itself lands on a pool thread of its own.
    /// </summary>
    public Task<string> GetBodyTextAsync(int placementId, CancellationToken cancellationToken = default)
    {
        // The token goes both to Task.Run, so a call cancelled before it starts never runs, and to
        // the work itself. The running task is passed through m_background.Track before it is
        // returned.
        return m_background.Track(Task.Run(() => GetBodyTextOnPoolAsync(placementId, cancellationToken), cancellationToken));
    }

    /// <summary>
    ///     Reads the MIME structure of a placement, from the store or over IMAP, caching a
    ///     fetched one afterwards. Safe to call from any thread; the work lands on a pool thread
    ///     with its own context, like <see cref="GetBodyTextAsync" />.
    /// </summary>
    public Task<MimeMessage> GetMimeMessageAsync(int placementId, CancellationToken cancellationToken = default)
    {
        return m_background.Track(Task.Run(() => GetMimeMessageOnPoolAsync(placementId, cancellationToken), cancellationToken));
    }

    /// <summary>
    ///     Opens the cached byte-exact file of a message, or <c>null</c> when the message has no
    ///     cache copy. The caller owns the returned stream.
    /// </summary>
    public Task<Stream?> OpenRawAsync(int messageId, CancellationToken cancellationToken = default)
    {
        return m_background.Track(Task.Run(() => OpenRawOnPoolAsync(messageId, cancellationToken), cancellationToken));
    }

    /// <summary>The text of a placement, from the stored text or extracted from the loaded message.</summary>
    private async Task<string> GetBodyTextOnPoolAsync(int placementId, CancellationToken cancellationToken)
    {
        // A context of its own, so concurrent views cannot stomp on one shared context.
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // The placement and its Message stay tracked by this context, so a fetch inside
        // LoadRawAsync can change the message row and save it here.
        MailFolderMessageEntity placement = await LoadPlacementAsync(db, placementId, cancellationToken);

        // The stored text wins; only without one is the message loaded and its text extracted.
        MailMessageTextEntity? storedText = await db.MailMessageTexts.AsNoTracking()
            .FirstOrDefaultAsync(t => t.MessageId == placement.MessageId, cancellationToken);
        // When the text has to be extracted, LoadRawAsync has also stored it if caching succeeded,
        // so the next call for this message takes the stored branch.
        string text = storedText?.Text
            ?? PlainTextBody.Extract(await LoadRawAsync(db, placement, cancellationToken));
        m_logger.LogDebug(
            "Read the text of placement {PlacementId}, stored {Stored} (pool thread {OnPool})",
            placementId, storedText is not null, Thread.CurrentThread.IsThreadPoolThread);

        return text;
    }

    /// <summary>The MIME structure of a placement, from the cache or fetched over IMAP.</summary>
    private async Task<MimeMessage> GetMimeMessageOnPoolAsync(int placementId, CancellationToken cancellationToken)
    {
        // A context of its own, so concurrent views cannot stomp on one shared context.
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        MailFolderMessageEntity placement = await LoadPlacementAsync(db, placementId, cancellationToken);
        MimeMessage mime = await LoadRawAsync(db, placement, cancellationToken);
        m_logger.LogDebug(
            "Read the message of placement {PlacementId} (pool thread {OnPool})",
            placementId, Thread.CurrentThread.IsThreadPoolThread);

        return mime;
    }

    /// <summary>The cached raw file of a message, or <c>null</c> when there is none.</summary>
    private async Task<Stream?> OpenRawOnPoolAsync(int messageId, CancellationToken cancellationToken)
    {
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // Projecting only RawKey makes an unknown message id and an uncached message look alike:
        // both give null, and so no stream.
        string? rawKey = await db.MailMessages.AsNoTracking()
            .Where(m => m.Id == messageId)
            .Select(m => m.RawKey)
            .FirstOrDefaultAsync(cancellationToken);

        Stream? stream = rawKey is null ? null : m_rawStore.OpenRead(rawKey);
        m_logger.LogDebug(
            "Opened the raw file of message {MessageId}, cached {Cached} (pool thread {OnPool})",
            messageId, stream is not null, Thread.CurrentThread.IsThreadPoolThread);

        return stream;
    }

    /// <summary>The placement with the folder the server fetch below needs, refused when unknown.</summary>
    private static async Task<MailFolderMessageEntity> LoadPlacementAsync(
        MailDbContext db, int placementId, CancellationToken cancellationToken)
    {
        // No AsNoTracking here, because StoreAsync sets RawKey, HasAttachments and PreviewText on
        // the included Message and relies on SaveChangesAsync to write them. Folder is included
        // for FetchAsync.
        MailFolderMessageEntity? placement = await db.MailFolderMessages
            .Include(p => p.Message)
            .Include(p => p.Folder)
            .FirstOrDefaultAsync(p => p.Id == placementId, cancellationToken);

        return placement ?? throw new InvalidOperationException($"Message placement {placementId} not found.");
    }

    /// <summary>The message's cached MIME tree, or one fetched over IMAP and cached afterwards.</summary>
    /// <remarks>
    ///     A cached message whose file is gone is refetched: the row stays behind
    ///     while the cache directory is empty, as after a failed store delete or a data
    ///     directory that was restored without its cache.
    /// </remarks>
    private async Task<MimeMessage> LoadRawAsync(MailDbContext db, MailFolderMessageEntity placement, CancellationToken cancellationToken)
    {
        // Message and Folder are loaded by LoadPlacementAsync, which is the only source of
        // placements here, so the null-forgiving accesses hold.
        MailMessageEntity message = placement.Message!;
        string? existingKey = message.RawKey;
        if (existingKey is not null)
        {
            // A key whose file no longer exists comes back as null and falls through to a fresh
            // fetch.
            MimeMessage? cached = await m_rawStore.ReadAsync(existingKey, cancellationToken);
            if (cached is not null)
            {
                return cached;
            }

            m_logger.LogInformation("Cached message {StorageKey} is gone; fetching it again", existingKey);
        }

        // Reached when there is no key or the file is gone. The fetched message is returned even
        // when StoreAsync fails to cache it.
        MimeMessage mime = await FetchAsync(db, placement, cancellationToken);
        await StoreAsync(db, message, mime, cancellationToken);
        return mime;
    }

    /// <summary>Fetches the message of a placement from its folder on the server.</summary>
    /// <remarks>
    ///     A placement whose UID is no longer in the folder is deleted from the store before
    ///     the missing message is reported.
    /// </remarks>
    private async Task<MimeMessage> FetchAsync(MailDbContext db, MailFolderMessageEntity placement, CancellationToken cancellationToken)
    {
        MailFolderEntity folder = placement.Folder!;
        // The account is found through the message's AccountId and selects the IMAP session used
        // for the fetch.
        MailAccountEntity account = await db.MailAccounts.FirstAsync(a => a.Id == placement.Message!.AccountId, cancellationToken);

        return await m_sessions.UseAsync(account, async (ImapClient client, CancellationToken token) =>
        {
            IMailFolder remote = await client.GetFolderAsync(folder.ServerId, token);
            await remote.OpenAsync(FolderAccess.ReadOnly, token);
            long uidValidity = remote.UidValidity;
            // A stored UIDVALIDITY of 0 means none was recorded, so nothing is compared. A
            // mismatch logs a warning and refuses the fetch, since the stored UID may name
            // another message.
            if (folder.UidValidity != 0 && folder.UidValidity != uidValidity)
            {
                m_logger.LogWarning(
                    "Folder {Folder} changed UIDVALIDITY from {Expected} to {Actual}; uid {Uid} may be stale",
                    folder.ServerId, folder.UidValidity, uidValidity, placement.ImapUid);
                throw new MailUidValidityChangedException(folder.ServerId, folder.UidValidity, uidValidity);
            }

            try
            {
                // The stored UID is cast to uint because UniqueId is built from an unsigned value.
                return await remote.GetMessageAsync(new UniqueId((uint)placement.ImapUid), token);
            }
            catch (MessageNotFoundException)
            {
                // ExecuteDeleteAsync removes the row directly in the database, not through tracked
                // entities. The row is gone before MailMessageMissingException reaches the caller.
                await db.MailFolderMessages.Where(p => p.Id == placement.Id).ExecuteDeleteAsync(token);
                m_logger.LogWarning("Dropped placement {PlacementId}: uid {Uid} is no longer in {Folder}",
                    placement.Id, placement.ImapUid, folder.ServerId);
                throw new MailMessageMissingException(placement.Id, placement.ImapUid, folder.ServerId);
            }
        }, cancellationToken);
    }

    /// <summary>Caches the raw message, its attachment flag, its preview and the flat text next to it.</summary>
    private async Task StoreAsync(MailDbContext db, MailMessageEntity message, MimeMessage mime, CancellationToken cancellationToken)
    {
        // The text is extracted from the same MimeMessage that is written, so the stored text
        // matches the cached file.
        string text = PlainTextBody.Extract(mime);
        string storageKey = m_rawStore.KeyFor(message.IdentityKey);

        try
        {
            await m_rawStore.WriteAsync(storageKey, mime, cancellationToken);
        }
        catch (Exception ex)
        {
            // Returning here leaves RawKey, the flags and the text row untouched, so the message
            // still counts as uncached. The failure is only logged, and the caller still receives
            // the fetched message.
            m_logger.LogWarning(ex, "Could not cache message {MessageId} on disk", message.Id);
            return;
        }

        // RawKey is set only after the write succeeded, so it never points to a file this call
        // failed to write.
        message.RawKey = storageKey;
        // Exactly the rule MessageAttachments.Has applies everywhere else.
        message.HasAttachments = MessageAttachments.Has(mime);
        message.PreviewText = MessagePreview.From(mime);

        // This query is tracked, so assigning Text updates the existing row. The message keeps a
        // single text row, inserted the first time and overwritten afterwards.
        MailMessageTextEntity? stored = await db.MailMessageTexts
            .FirstOrDefaultAsync(t => t.MessageId == message.Id, cancellationToken);
        if (stored is null)
        {
            db.MailMessageTexts.Add(new MailMessageTextEntity { MessageId = message.Id, Text = text });
        }
        else
        {
            stored.Text = text;
        }

        // One save writes both the tracked message changes and the text row.
        await db.SaveChangesAsync(cancellationToken);
        m_logger.LogInformation("Cached message {MessageId} as {StorageKey}", message.Id, storageKey);
    }

}
