/*
 * Produces files on disk for dragging messages or an attachment out of the application. For
 * message rows, the list session turns keys into a target limited to this view, the export service
 * finds a source for each written message, and each source is exported in turn into one fresh
 * place for the drag. Names are kept distinct without regard to case. For a single attachment, the
 * received attachments copy it into a new place of its own. Both paths answer with the paths
 * written plus words about anything refused.
 */
using System.Diagnostics;
using dorlerex.Core.Common.Files;
using dorlerex.Core.Features.Export.Services;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// Files for drags out of the application: the copies a drag hands off, each kept by this process
/// under its own name in a place of its own.
public sealed class DragFileService(
    MailListSessions lists,
    MessageExportService export,
    ReceivedAttachments attachments,
    OpenedAttachmentStore copies,
    ILogger<DragFileService> logger)
{
    /// The messages a drag from the message list names, each a copy of its message; a message that
    /// would not be copied says why in the answer's words.
    public async Task<DragFilesAnswer> PrepareRowsAsync(
        int listId,
        IReadOnlyList<string> keys,
        CancellationToken cancellationToken = default)
    {
        MailGestureTarget target = await lists.Get(listId).TargetAsync(
            keys,
            MailActionReach.ThisViewOnly,
            cancellationToken);
        IReadOnlyList<MessageExportSource> sources = await export.GetSourcesAsync(
            target.Written,
            cancellationToken);
        // Starts with one refusal for each written message that has no export source. Example:
        // five targeted and three sources give two refusals before any export runs.
        List<string> refused = new(Enumerable.Repeat(
            "Eine Nachricht ließ sich nicht abrufen",
            target.Written.Count - sources.Count));
        // A new GUID for each call, so two drags never share a place. The N format is 32 hex
        // digits without hyphens.
        string place = $"ziehen-{Guid.NewGuid():N}";
        // Case-insensitive, so Rechnung.pdf and RECHNUNG.PDF count as one name and the second
        // becomes Rechnung (2).pdf.
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        List<string> paths = new(sources.Count);

        // One at a time, not parallel: each export holds its result in this process while it runs.
        foreach (MessageExportSource source in sources)
        {
            // The name is claimed before the export runs, so a message whose export fails still
            // uses up its name, and that name appears in its refusal.
            string name = UnusedName(MessageExportService.SuggestFileName(source.Subject), used);

            try
            {
                paths.Add(await copies.WriteAsync(place, name, into => export.ExportAsync(
                    source.PlacementId,
                    source.MessageId,
                    into,
                    cancellationToken)));
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                logger.LogWarning(
                    e,
                    "Message placement {PlacementId} was not exported for a drag",
                    source.PlacementId);
                // The failed message is left out of paths and named in the words, and the loop
                // goes on with the rest.
                refused.Add(AttachmentWords.NotExported(name));
            }
        }

        // Paths and refusals are returned together, so a drag can carry the messages that exported
        // while still reporting those that did not.
        return new DragFilesAnswer(paths, AttachmentWords.Refusals(refused));
    }

    /// The attachment a drag names, under its own name, alone in its own place. A file that could
    /// not be offered says why in the answer's words.
    public async Task<DragFilesAnswer> PrepareAttachmentAsync(
        int placementId,
        int index,
        CancellationToken cancellationToken = default)
    {
        // A fresh GUID gives every attachment drag its own place, even when the same attachment is
        // dragged twice.
        AttachmentCopyOutcome outcome = await attachments.CopyAsync(
            placementId,
            index,
            Guid.NewGuid().ToString("N"),
            cancellationToken);

        // Copied yields a single path and no words. Refused yields no path and its text as the
        // only refusal. Any other outcome type throws.
        return outcome switch
        {
            AttachmentCopyOutcome.Copied copied
                => new DragFilesAnswer([ copied.Path ], null),
            AttachmentCopyOutcome.Refused refused
                => new DragFilesAnswer([ ], AttachmentWords.Refusals([ refused.Text ])),
            _ => throw new UnreachableException($"Unknown copy outcome {outcome}"),
        };
    }

    /// `Rechnung.pdf` keeps its name unless a drag carries two of them: the second becomes
    /// `Rechnung (2).pdf`, and a third `Rechnung (3).pdf`. Two files sharing one path would
    /// overwrite each other.
    private static string UnusedName(string name, HashSet<string> used)
    {
        string stem = Path.GetFileNameWithoutExtension(name);
        string extension = Path.GetExtension(name);
        string candidate = name;
        int copy = 2;

        // `Add` answers whether the name was new, and remembers it when it was.
        while (!used.Add(AttachmentFileName.Safe(candidate)))
        {
            // The set holds the Safe form of each name, so two names that only become equal after
            // Safe also collide. The candidate itself is built from the original stem and
            // extension.
            candidate = $"{stem} ({copy}){extension}";
            copy++;
        }

        // Returns the unsafe form, which has already been recorded as used in its Safe form.
        return candidate;
    }
}
