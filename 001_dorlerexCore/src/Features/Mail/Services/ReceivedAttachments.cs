/*
 * Carries out open, save, copy and inline-fetch commands on one attachment of a stored message.
 * Each command calls FindAsync, which loads the message through MessageBodyService by placement id
 * and picks the attachment at the given index of MessageAttachments.List. The command then streams
 * the bytes with AttachmentBytes into its own target: the opener's file, a chosen path, the copy
 * store or a memory buffer. Open and save return sentences for the reading pane, and copy returns
 * an outcome value.
 */
using dorlerex.Core.Common.Files;
using dorlerex.Core.Features.Mail.Rendering;
using Microsoft.Extensions.Logging;
using FileAccess = System.IO.FileAccess;
using FileMode = System.IO.FileMode;
using FileShare = System.IO.FileShare;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
///     What an attachment of the message on screen can be done with. It reads the message again at
///     the moment of the command rather than holding a parsed one between two presses, and an
///     attachment is addressed by its position in the list the parsed message yields.
/// </summary>
public sealed class ReceivedAttachments
{
    readonly MessageBodyService m_bodies;

    readonly OpenedAttachmentStore m_copies;

    readonly AttachmentOpener m_opener;

    readonly ILogger<ReceivedAttachments> m_logger;

    public ReceivedAttachments(MessageBodyService bodies, AttachmentOpener opener,
        OpenedAttachmentStore copies, ILogger<ReceivedAttachments> logger)
    {
        m_bodies = bodies;
        m_opener = opener;
        m_copies = copies;
        m_logger = logger;
    }

    /// <summary>
    ///     Opens the attachment in the environment's own viewer and returns the sentence the
    ///     reading pane says about doing so.
    /// </summary>
    public async Task<string> OpenAsync(int placementId, int index, CancellationToken cancellationToken = default)
    {
        var attachment = await FindAsync(placementId, index, cancellationToken);
        // The opener gets the name, a key made of placement and index (placement 42, index 1 gives
        // 42-1), and a callback that writes the bytes into the stream the opener provides.
        var outcome = await m_opener.OpenAsync(attachment.Name, $"{placementId}-{index}",
            into => AttachmentBytes.WriteAsync(attachment, into, cancellationToken));
        // A failed open is logged and still turned into a sentence; it is not thrown.
        if (outcome is AttachmentOpenOutcome.Failed failed)
        {
            m_logger.LogWarning(failed.Error, "Attachment {Index} of {PlacementId} did not open", index,
                placementId);
        }

        return AttachmentOpenWords.Said(attachment.Name, outcome);
    }

    /// <summary>
    ///     Writes the attachment to the path a dialog chose, and returns whether it was saved
    ///     alongside the sentence the reading pane says about the save. A write that fails removes
    ///     the partial file.
    /// </summary>
    public async Task<(bool Saved, string Words)> SaveAsync(int placementId, int index, string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Fetching the attachment lies outside the try. A missing message or index therefore
        // reaches the caller as an exception, not as an unsaved result.
        var attachment = await FindAsync(placementId, index, cancellationToken);
        try
        {
            // FileMode.Create overwrites an existing file at the path, and FileShare.None keeps
            // other handles off the file during the write.
            await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            try
            {
                await AttachmentBytes.WriteAsync(attachment, file, cancellationToken);
            }
            catch
            {
                // The stream is closed before the delete because the file is still open. This also
                // runs on cancellation, so a cancelled save leaves no partial file behind.
                await file.DisposeAsync();
                File.Delete(path);
                throw;
            }

            return (true, AttachmentSaveWords.Saved(attachment.Name));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            m_logger.LogWarning(error, "Attachment {Index} of {PlacementId} was not saved", index,
                placementId);
            return (false, AttachmentSaveWords.Failed(attachment.Name, error));
        }
    }

    /// <summary>
    ///     Stores a copy of the attachment in the opened-attachment store, under a key for this
    ///     placement, position and batch.
    /// </summary>
    public async Task<AttachmentCopyOutcome> CopyAsync(int placementId, int index, string batch,
        CancellationToken cancellationToken = default)
    {
        MailAttachment attachment;
        // The narrow filter must come before the broad one; otherwise a vanished message would be
        // reported as a fetch fault.
        try
        {
            attachment = await FindAsync(placementId, index, cancellationToken);
        }
        catch (Exception error) when (error is MailMessageMissingException or ArgumentOutOfRangeException)
        {
            // An attachment that no longer resolves (the message gone, or its position no longer
            // present) is refused rather than reported as a fault.
            m_logger.LogInformation(error, "Attachment {Index} of {PlacementId} is gone and was not copied",
                index, placementId);
            return new AttachmentCopyOutcome.Refused("Ein Anhang ist nicht mehr zu finden");
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            m_logger.LogWarning(error, "Attachment {Index} of {PlacementId} could not be fetched", index,
                placementId);
            return new AttachmentCopyOutcome.Refused("Ein Anhang ließ sich nicht abrufen");
        }

        try
        {
            // The key combines placement, index and batch: placement 42, index 1 and batch b give
            // teil-42-1-b. As a result, the same attachment copied in different batches gets
            // different keys.
            var path = await m_copies.WriteAsync($"teil-{placementId}-{index}-{batch}", attachment.Name,
                into => AttachmentBytes.WriteAsync(attachment, into, cancellationToken));
            return new AttachmentCopyOutcome.Copied(path);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            m_logger.LogWarning(error, "Attachment {Index} of {PlacementId} was not copied", index,
                placementId);
            return new AttachmentCopyOutcome.Refused(AttachmentWords.Unreadable(attachment.Name));
        }
    }

    /// <summary>
    ///     The bytes and MIME type of an attachment as one inline part.
    /// </summary>
    public async Task<InlinePart> PartAsync(int placementId, int index, CancellationToken cancellationToken = default)
    {
        var attachment = await FindAsync(placementId, index, cancellationToken);
        // The whole attachment is held in memory, and ToArray copies it once more into the
        // returned part.
        var buffer = new MemoryStream();
        try
        {
            await AttachmentBytes.WriteAsync(attachment, buffer, cancellationToken);
            return new InlinePart(attachment.MediaType, buffer.ToArray());
        }
        finally
        {
            await buffer.DisposeAsync();
        }
    }

    async Task<MailAttachment> FindAsync(int placementId, int index, CancellationToken cancellationToken)
    {
        var message = await m_bodies.GetMimeMessageAsync(placementId, cancellationToken);
        var attachments = MessageAttachments.List(message);
        // Indices count from zero in list order. A negative or too-large index throws
        // ArgumentOutOfRangeException, which CopyAsync reports as gone.
        if (index < 0 || index >= attachments.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index,
                $"Message placement {placementId} has no attachment {index}.");
        }

        return attachments[index];
    }
}
