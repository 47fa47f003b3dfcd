/*
 * Exports a message's stored raw source byte for byte, either to a caller's stream or to a file,
 * and finds the message and subject behind each list placement. ExportToFileAsync resolves the
 * placement to its message id through GetSourcesAsync, opens the file and hands it to ExportAsync.
 * ExportAsync reads the raw body from MessageBodyService and triggers a fetch when the body is
 * absent. GetSourcesAsync runs its query on the thread pool with a context of its own.
 * SuggestFileName stands apart and offers the save dialog a default name.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Features.Export.Services;
using dorlerex.Shared.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

// Exports one message as a .eml: the RFC 822 source EXACTLY as the server delivered
// it, bytes untouched. Going through MimeMessage:the way EML import does:would
// re-encode the message on the way out, losing the original encodings and any DKIM/
// ARC/S-MIME signature: a .eml that can no longer be verified is not a faithful
// archive.
//
// Unlike EML import this does not go through IMailService: that port writes,
// moves and deletes, none of which fits "read a message and leave". It
// rests on the one primitive every command shares: the body store.
public sealed class MessageExportService
{
    /// <summary>
    /// The raw message bytes come from here, as does the fetch that retains them when they are
    /// missing.
    /// </summary>
    private readonly MessageBodyService m_bodies;
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;
    private readonly BackgroundWork m_background;
    private readonly Microsoft.Extensions.Logging.ILogger<MessageExportService> m_logger;

    // A .eml name stays shorter than the path it lands in; shorter still is kinder
    // to the people who have to read one.
    private const int MaxFileNameLength = 80;

    public MessageExportService(
        MessageBodyService bodies,
        IDbContextFactory<MailDbContext> dbFactory,
        BackgroundWork background,
        Microsoft.Extensions.Logging.ILogger<MessageExportService> logger)
    {
        m_bodies = bodies;
        m_dbFactory = dbFactory;
        m_background = background;
        m_logger = logger;
    }

    /// <summary>
    /// The raw RFC 822 source of message <paramref name="messageId"/>, copied into
    /// <paramref name="target"/>. If the raw body has not been retained yet, the
    /// message is fetched first, which retains it, and then copied.
    /// </summary>
    public async Task ExportAsync(int placementId, int messageId, Stream target, CancellationToken cancellationToken = default)
    {
        // Retained, the raw source is the bytes themselves: nothing to re-encode
        // or drop. An absent one is fetched and retained, then copied.
        Stream? raw = await m_bodies.OpenRawAsync(messageId, cancellationToken);
        if (raw is null)
        {
            // The returned message is discarded; the call is made only so that the raw body gets
            // retained. It is keyed by placement, while both reads are keyed by message.
            await m_bodies.GetMimeMessageAsync(placementId, cancellationToken);
            raw = await m_bodies.OpenRawAsync(messageId, cancellationToken);
        }

        // Still null after the fetch means nothing was retained, so the export throws before
        // anything is written to target.
        if (raw is null)
        {
            throw new InvalidOperationException("Die Nachricht konnte nicht abgerufen werden.");
        }

        // Only the raw stream is disposed here; target belongs to the caller and stays open.
        await using (raw)
        {
            await raw.CopyToAsync(target, cancellationToken);
        }

        m_logger.LogInformation("Exported message {MessageId}", messageId);
    }

    /// <summary>
    /// Writes the message to <paramref name="path"/>, creating the file or replacing
    /// one already there. A failed or cancelled export leaves no file behind: half a
    /// .eml is worse than none, and a retry should not have to collide with its own
    /// debris.
    /// </summary>
    [SuppressMessage("Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task",
        Justification = "This application has no SynchronizationContext: the default task scheduler sits on the thread pool, so a continuation can resume with nothing lost. A heavy caller can offer its own backgroundWork function.")]
    public async Task ExportToFileAsync(int placementId, string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // The placement is resolved before the file is opened, so an unknown placement throws
        // without creating or truncating anything at path. With a single id the list holds zero or
        // one entry, so SingleOrDefault does not throw here.
        int messageId = (await GetSourcesAsync([placementId], cancellationToken))
            .SingleOrDefault()?.MessageId
            ?? throw new InvalidOperationException($"Message placement {placementId} not found.");

        // FileMode.Create truncates an existing file, and FileShare.None keeps other readers and
        // writers out until the export ends.
        await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        try
        {
            await ExportAsync(placementId, messageId, file, cancellationToken);
        }
        catch (Exception exception)
        {
            // The handle must be closed before File.Delete can remove the file. The outer await
            // using disposes it a second time, which Dispose permits.
            await file.DisposeAsync();
            // Cancellation lands here too, because OperationCanceledException is caught along with
            // everything else, so a cancelled export also leaves no file.
            File.Delete(path);
            // Rethrows the caught exception with its original stack trace intact.
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }

    /// <summary>
    /// The message each placement points at, and the subject a default file name is
    /// derived from. One round trip for the whole selection; the sources come back in
    /// the order of <paramref name="placementIds"/>, and placements not found are left out.
    /// </summary>
    public Task<IReadOnlyList<MessageExportSource>> GetSourcesAsync(
        IReadOnlyList<int> placementIds, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(() => SourcesOnPoolAsync(placementIds, cancellationToken), cancellationToken));

    [SuppressMessage("Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task",
        Justification = "This application has no SynchronizationContext: the default task scheduler sits on the thread pool, so a continuation can resume with nothing lost. A heavy caller can offer its own backgroundWork function.")]
    private async Task<IReadOnlyList<MessageExportSource>> SourcesOnPoolAsync(
        IReadOnlyList<int> placementIds, CancellationToken cancellationToken)
    {
        // A SQLite context holds one connection and is not thread-safe, so the read
        // owns its own rather than sharing the UI's.
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        var found = await db.MailFolderMessages.AsNoTracking()
            .Where(placement => placementIds.Contains(placement.Id))
            .Select(placement => new MessageExportSource(placement.Id, placement.MessageId, placement.Message.Subject))
            .ToDictionaryAsync(source => source.PlacementId, cancellationToken);

        var sources = new List<MessageExportSource>();
        // Restores the caller's order and drops misses: ids [7, 3, 9] with 9 unknown give the
        // sources of 7, then 3. An id listed twice is emitted twice.
        sources.AddRange(placementIds.Where(found.ContainsKey).Select(id => found[id]));
        return sources;
    }

    /// <summary>
    /// A file name for a message's subject: filesystem-illegal characters become
    /// underscores, length is bounded. Nothing more clever: this is a default the
    /// save dialog offers, and the user may change it.
    /// </summary>
    public static string SuggestFileName(string? subject)
    {
        // A null, empty or whitespace-only subject falls back to the fixed default word; any other
        // subject has its surrounding whitespace trimmed first.
        string basis = string.IsNullOrWhiteSpace(subject) ? "Nachricht" : subject.Trim();
        // Splitting on every invalid character and joining with underscores replaces each one, so
        // a/b becomes a_b. The set of invalid characters is whatever the running platform reports.
        string name = string.Join('_', basis.Split(Path.GetInvalidFileNameChars()));
        // The cap applies before the extension is added, so a name is at most 84 characters: 80
        // from the subject plus .eml.
        return (name.Length > MaxFileNameLength ? name[..MaxFileNameLength] : name) + ".eml";
    }
}
