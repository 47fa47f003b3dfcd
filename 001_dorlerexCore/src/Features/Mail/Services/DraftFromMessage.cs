/*
 * Turns a saved MimeMessage back into an editable MailDraft. Address lists and the subject are
 * copied as text. The plain body comes from PlainTextBody and the HTML body from InlineImages.
 * Attachments are decoded into in-memory files, and the threading headers, including the forwarded
 * ids kept in a custom header, are carried over so that saving the draft again keeps its place in
 * a conversation.
 */
using System.IO;
using MimeKit;
using MimeKit.IO;
using MimeKit.Utils;
using dorlerex.Core.Common.Files;
using dorlerex.Core.Common.Mail;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The draft a saved message opens as: its recipients, subject, bodies, attachments and
/// threading headers carried back into <see cref="MailDraft"/>.
/// </summary>
public static class DraftFromMessage
{
    /// <summary>Reads a saved message back into a draft.</summary>
    public static MailDraft Read(MimeMessage source)
    {
        // Each address list is rendered to text through its ToString; an absent list becomes empty
        // text, so the draft never holds null recipients.
        MailDraft draft = new()
        {
            To = (source.To?.ToString() ?? string.Empty),
            Cc = (source.Cc?.ToString() ?? string.Empty),
            Bcc = (source.Bcc?.ToString() ?? string.Empty),
            Subject = source.Subject ?? string.Empty,
            Body = PlainTextBody.Extract(source),
        };

        var html = source.HtmlBody;

        draft = draft with
        {
            // Empty or missing HTML leaves the draft with no HTML body at all (null), rather than an
            // empty one.
            Html = html != null && html.Length > 0 ? InlineImages.Inline(html, source) : null,
            Attachments = FilesIn(source),

            // A reply saved as a draft keeps the headers that tie it to its thread.
            InReplyTo = source.InReplyTo,
            // The references are copied into a new collection, so the draft does not share the
            // message's list.
            References = [.. source.References],
            ForwardedMessageIds = ForwardedIds(source),
        };

        return draft;
    }

    /// <summary>
    /// The Message-IDs the draft forwards, carried back from its X-Forwarded-Message-Id header.
    /// </summary>
    static IReadOnlyList<string> ForwardedIds(MimeMessage source)
    {
        // A message without the header forwards nothing, and the method returns an empty list.
        var forwarded = source.Headers["X-Forwarded-Message-Id"];
        if (forwarded == null)
            return [];

        var ids = new List<string>();
        // MimeUtils.EnumerateReferences splits the header value into its individual
        // angle-bracketed ids, so one header can carry several forwarded messages.
        ids.AddRange(MimeUtils.EnumerateReferences(forwarded));

        return ids;
    }

    /// <summary>The message's attachments with their bytes decoded into memory; one without a
    /// file name gets a default name.</summary>
    static IReadOnlyList<PickedFile> FilesIn(MimeMessage source)
    {
        var files = new List<PickedFile>();

        // Only MimePart attachments are read; any attachment that is not a MimePart is skipped.
        foreach (var part in source.Attachments.OfType<MimePart>())
        {
            var content = part.Content;
            // A part without content has no bytes to decode and is left out instead of being added
            // as an empty file.
            if (content == null)
                continue;

            using var buffer = new MemoryStream();
            // DecodeTo undoes the transfer encoding, so the buffer holds the file's raw bytes.
            content.DecodeTo(buffer);

            // A missing or empty file name is replaced with a fixed default name, so every picked
            // file has a name.
            var name = part.FileName;
            files.Add(
                new PickedFile(
                    name != null && name.Length > 0 ? name : "Anhang",
                    part.ContentType.MimeType,
                    buffer.ToArray()
                )
            );
        }

        return files;
    }
}
