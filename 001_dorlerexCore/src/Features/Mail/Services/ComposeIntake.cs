/*
 * Decides which chosen paths may join a compose window's attachments, measuring each file's length
 * on disk and never reading its bytes. The length of every file already carried is summed first,
 * then each path is checked in turn: it must have a length, fit under the cap alone, and fit under
 * the cap with the running total. Accepted files take that total up, so the order of paths
 * matters. Turned-away names and the added count become one message.
 */
using dorlerex.Core.Common.Files;

using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// What adding files to a compose window produced: the files that went in, and
/// the words to tell the person who wanted them added.
/// </summary>
/// <param name="Added">The files this call let in.</param>
/// <param name="Text">What happened — what went in, what would not.</param>
public sealed record ComposeIntakeAnswer(IReadOnlyList<ComposeFile> Added, string? Text);

/// <summary>
/// Turns paths chosen from a file dialog into compose windows' file lists.
/// <para>
/// There are only paths here; the bytes are read when the message is built. What
/// this settles is whether each file is there and readable, whether it fits on
/// its own, and whether it still fits next to what the window already carries.
/// </para>
/// </summary>
public static class ComposeIntake
{
    /// <summary>
    /// A single cap of 26,214,400 bytes, used both for one file alone and for the sum of all files.
    /// </summary>
    const long MaximumAttachmentBytes = 25L * 1024 * 1024;

    public static ComposeIntakeAnswer Take(
        IReadOnlyList<string> paths,
        IReadOnlyList<ComposeFile> carried)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(carried);

        // A carried file that has since vanished or cannot be read counts as zero bytes.
        var total = carried.Sum(file => LengthOf(file.Path) ?? 0);
        var added = new List<ComposeFile>(paths.Count);
        var turnedAway = new List<string>();

        foreach (var path in paths)
        {
            var name = Path.GetFileName(path);

            if (LengthOf(path) is not { } length)
            {
                turnedAway.Add(AttachmentWords.Unreadable(name));
                continue;
            }

            if (length > MaximumAttachmentBytes)
            {
                turnedAway.Add(AttachmentWords.TooLarge(name));
                continue;
            }

            // For example, with 20 MiB carried, a 6 MiB file passes the single-file check but 26
            // MiB exceeds the cap, so it is turned away here.
            if (total + length > MaximumAttachmentBytes)
            {
                turnedAway.Add(AttachmentWords.NoLongerFits(name));
                continue;
            }

            added.Add(new(path, name, MimeTypes.GetMimeType(name)));
            // The total grows so that later paths in this same call are measured against files
            // accepted earlier.
            total += length;
        }

        return new(added, AttachmentWords.Said(turnedAway, added.Count));
    }

    // A file that has gone since the dialog and one that cannot be read give the
    // same answer here: no length.
    static long? LengthOf(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing file gives null, not a length of zero.
            return info.Exists ? info.Length : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
