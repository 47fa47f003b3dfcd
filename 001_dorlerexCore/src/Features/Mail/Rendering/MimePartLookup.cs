/*
 * Resolves cid: references against one message. The constructor indexes every MimePart among the
 * body parts by its Content-ID, with angle brackets trimmed and case ignored. Read trims the
 * requested ID the same way, looks it up and decodes the part into memory. A missing ID, a part
 * with no content or a decoding failure gives null, while cancellation still propagates.
 */
using System.Linq;
using MimeKit;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Rendering;

/// <summary>
/// The bytes and media type a <c>cid:</c> reference resolves to.
/// </summary>
public sealed record InlinePart(string MediaType, byte[] Bytes);

/// <summary>
/// Finds a message's parts by the content-ID each carries, so a body's
/// <c>cid:</c> references can show the bytes they name instead of a broken
/// image.
/// </summary>
public sealed class MimePartLookup
{
    /// <summary>
    /// The scheme's spelling, matched case-insensitively.
    /// </summary>
    private const string CidScheme = "cid:";

    private readonly ILogger m_logger;
    private readonly Dictionary<string, MimePart> m_parts = new(StringComparer.OrdinalIgnoreCase);

    public MimePartLookup(MimeMessage message, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(message);

        m_logger = logger;

        // The angle brackets are part of the header, not of the value
        // (RFC 2392), and references arrive without them.
        foreach (var part in message.BodyParts.OfType<MimePart>())
        {
            var id = part.ContentId?.Trim('<', '>');

            // Parts with no usable ID are skipped; when two parts share an ID, ignoring case, the
            // later one wins.
            if (id is { Length: > 0 })
                m_parts[id] = part;
        }
    }

    /// <summary>
    /// The content-ID a <c>cid:</c> URL names, or <c>null</c> for any
    /// other scheme.
    /// </summary>
    public static string? ContentIdOf(string url) =>
        url.StartsWith(CidScheme, StringComparison.OrdinalIgnoreCase)
            ? url[CidScheme.Length..].Trim('<', '>', '"', '\'')
            : null;

    /// <summary>
    /// The named part's bytes and media type, or <c>null</c> where the
    /// message has no part by that content-ID or the part cannot be read.
    /// </summary>
    /// <remarks>
    /// Synchronous: decoding is in-memory. A part that cannot be read is
    /// answered as missing rather than thrown.
    /// </remarks>
    public InlinePart? Read(string contentId, CancellationToken cancellationToken = default)
    {
        // Quotes are trimmed as well as brackets, so "<a@b>" and "'a@b'" both find the part
        // indexed as a@b.
        var key = contentId.Trim('<', '>', '"', '\'');

        if (!m_parts.TryGetValue(key, out var part) || part.Content is null)
            return null;

        try
        {
            using var stream = new MemoryStream();
            // DecodeTo undoes the part's transfer encoding, so the bytes are the image itself
            // rather than, for example, its base64 text.
            part.Content.DecodeTo(stream, cancellationToken);

            return new InlinePart(part.ContentType.MimeType, stream.ToArray());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            m_logger.LogWarning(ex, "Inline part {ContentId} could not be decoded", contentId);

            return null;
        }
    }
}
