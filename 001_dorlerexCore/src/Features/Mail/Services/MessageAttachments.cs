/*
 * Decides which parts of a message count as attachments, and lists them with a display name, MIME
 * type and size. It can decide this from a server-side BodyPart tree before any body is
 * downloaded, or from a parsed MimeMessage. Every walk descends through multipart containers and
 * carries a flag that turns true at the first multipart/related and stays true below it. Each leaf
 * goes to the single rule in Counts, so the flag stored from a fetched message matches the one
 * computed from a bare structure.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MailKit;
using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
///     Tells whether a <see cref="BodyPart" /> tree has real attachments, so the list can flag
///     mails without downloading a single body.
/// </summary>
public static class MessageAttachments
{
    /// <summary>
    ///     Whether the part tree carries a part that would show up as an attachment: anything that
    ///     names itself a file or explicitly asks to be saved. Inside a multipart/related
    ///     container only parts explicitly marked as attachments count, since inline art
    ///     there (logos, favicons) is part of the body.
    /// </summary>
    /// <remarks>
    ///     A part can both be named as an attachment and be referenced by an image.
    ///     That part belongs in the attachments, since displays and exports sort inline inclusion out at their own places.
    /// </remarks>
    public static bool Has(BodyPart? part)
    {
        return Has(part, false);
    }

    /// <summary>
    ///     Whether a parsed message carries an attachment part; the same rule as <see cref="Has(BodyPart?)" />.
    /// </summary>
    public static bool Has(MimeMessage message)
    {
        return Has(message.Body, false);
    }

    /// <summary>
    ///     Every part that counts as an attachment, in document order, named the way the detail view shows it.
    /// </summary>
    /// <remarks>
    ///     A part without a file name is named <c>anhang-N</c> with an extension guessed from
    ///     its MIME type, so it can still be offered for saving. A nested attached message is
    ///     one part, not the part tree behind it.
    /// </remarks>
    public static IReadOnlyList<MailAttachment> List(MimeMessage message)
    {
        var attachments = new List<MailAttachment>();
        // The walk starts outside any related container. Entries are added in document order, and
        // that order also fixes the numbers in generated names.
        Collect(message.Body, false, attachments);
        return attachments;
    }

    private static void Collect(MimeEntity? entity, bool insideRelated, List<MailAttachment> found)
    {
        if (entity is null)
        {
            return;
        }

        if (entity is Multipart container)
        {
            foreach (MimeEntity child in container)
            {
                // Once true, the flag stays true for every descendant. For example, an image with
                // a file name under multipart/related, then multipart/alternative, still does not
                // count unless its disposition is attachment.
                Collect(child, insideRelated || IsRelated(container.ContentType), found);
            }

            return;
        }

        // The Content-Disposition filename takes precedence over the Content-Type name parameter.
        // The same expression is used in Has(MimeEntity?), so the listing and the flag judge a
        // part by the same name.
        string? named = entity.ContentDisposition?.FileName ?? entity.ContentType.Name;
        if (!Counts(entity.ContentType, entity.ContentDisposition, named, insideRelated))
        {
            return;
        }

        // found.Count before the add is the zero-based position among attachments. Named
        // attachments advance it too, so an unnamed third attachment becomes number 3.
        found.Add(new MailAttachment(
            Named(named, entity.ContentType, found.Count),
            entity.ContentType.MimeType,
            SizeOf(entity),
            entity));
    }

    private static string Named(string? name, ContentType contentType, int position)
    {
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        // The extension is guessed from the MIME type; .dat is the fallback only.
        string extension = MimeTypes.TryGetExtension(contentType.MimeType, out string? guessed) ? guessed : ".dat";
        // position is zero-based, so position 2 gives anhang-3 plus the guessed extension. A type
        // MimeTypes has no extension for gives anhang-3.dat.
        return $"anhang-{position + 1}{extension}";
    }

    /// <summary>
    ///     The size of the part's content. Base64 grows every three octets to four characters,
    ///     so base64 content is counted as its decoded length.
    /// </summary>
    /// <remarks>The three-quarters factor ignores the last group's padding, so it is exact to within the last group.</remarks>
    private static long SizeOf(MimeEntity entity)
    {
        // A part with no content, no stream or a stream that cannot seek reports size 0 rather
        // than being read.
        if (entity is MimePart part && part.Content is { } mimeContent && mimeContent.Stream is { } content && content.CanSeek)
        {
            if (mimeContent.Encoding != ContentEncoding.Base64)
            {
                return content.Length;
            }

            // Multiplying before dividing keeps the result exact for whole groups: 400 base64
            // characters give 400 * 3 / 4 = 300, and 5 give 15 / 4 = 3.
            return content.Length * 3 / 4;
        }

        return 0;
    }

    private static bool Has(BodyPart? part, bool insideRelated)
    {
        // Any stops at the first leaf that counts, so the rest of the tree is not visited once one
        // attachment is found.
        return part switch
        {
            BodyPartMultipart multi => multi.BodyParts.Any(child => Has(child, insideRelated || IsRelated(multi.ContentType))),
            BodyPartBasic basic => Counts(basic.ContentType, basic.ContentDisposition, basic.FileName, insideRelated),
            _ => false
        };
    }

    /// <summary>
    /// This mirrors the BodyPart walk for a parsed message. Multipart containers recurse with the
    /// same related flag, and every other entity, including an attached message, is judged as one
    /// leaf.
    /// </summary>
    private static bool Has(MimeEntity? entity, bool insideRelated)
    {
        return entity switch
        {
            null => false,
            Multipart container =>
                container.Any(child => Has(child, insideRelated || IsRelated(container.ContentType))),
            _ => Counts(
                entity.ContentType,
                entity.ContentDisposition,
                entity.ContentDisposition?.FileName ?? entity.ContentType.Name,
                insideRelated)
        };
    }

    private static bool IsRelated(ContentType contentType)
    {
        return contentType.IsMimeType("multipart", "related");
    }

    /// <summary>
    /// The order of the checks matters. An attachment disposition always counts, even inside
    /// related content. Inside related content nothing else counts. Outside it, an attached message
    /// counts even without a name, and any other part counts only if it has a non-empty file name.
    /// </summary>
    private static bool Counts(ContentType contentType, ContentDisposition? disposition, string? fileName, bool insideRelated)
    {
        if (disposition?.IsAttachment == true)
        {
            return true;
        }

        if (insideRelated)
        {
            return false;
        }

        if (contentType.IsMimeType("message", "rfc822"))
        {
            return true;
        }

        return !string.IsNullOrEmpty(fileName);
    }
}
