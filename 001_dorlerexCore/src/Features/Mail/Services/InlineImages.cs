/*
 * Moves inline images between data URIs in HTML and cid: references to MIME parts. Extract parses
 * the body, replaces each data URI that decodes to bytes with a new cid: id, and returns those
 * bytes for the caller to attach. Inline reverses this from a message's parts, matching Content-Id
 * without regard to case or surrounding angle brackets. Both return the input string unchanged
 * when no image was rewritten.
 */
using AngleSharp.Html.Parser;
using dorlerex.HtmlDocuments;
using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>One inline image: the id a cid: reference names it by, and the bytes rendered.</summary>
public sealed record InlineImage(string ContentId, string MediaType, byte[] Bytes);

public static class InlineImages
{
    /// <summary>
    /// Lifts the data URIs out of a body, replacing each with a cid: reference.
    /// </summary>
    public static (string Body, IReadOnlyList<InlineImage> Images) Extract(string html, string domain)
    {
        // The HTML is parsed as the body of an empty document, so it is handled as a body
        // fragment, not as a whole page.
        var document = new HtmlParser().ParseDocument(string.Empty);
        document.Body!.InnerHtml = html;

        var images = new List<InlineImage>();
        foreach (var element in document.QuerySelectorAll("img"))
        {
            var source = element.GetAttribute("src");
            var bytes = HtmlDocuments.DataUri.Read(source);
            // An img whose src gives no bytes, either null or empty, keeps its src and gets no
            // part.
            if (bytes == null || bytes.Length == 0) continue;

            // The media type falls back to image/png when MediaType returns none.
            var kind = HtmlDocuments.DataUri.MediaType(source) ?? "image/png";
            // A fresh GUID in N format is joined to the domain, so two images with the same bytes
            // still get different ids.
            var id = $"{Guid.NewGuid():N}@{domain}";
            images.Add(new InlineImage(id, kind, bytes));
            element.SetAttribute("src", $"cid:{id}");
        }

        // The body is serialised again only when something was replaced, so otherwise the caller's
        // markup comes back exactly as it was given.
        return images.Count == 0 ? (html, images) : (document.Body.InnerHtml, images);
    }

    /// <summary>
    /// Puts a message's cid: images back as data URIs, taken from the parts whose
    /// Content-Id they name.
    /// </summary>
    public static string Inline(string html, MimeMessage source)
    {
        // A quick text test skips parsing entirely when cid: appears nowhere in the body.
        if (!html.Contains("cid:", StringComparison.OrdinalIgnoreCase)) return html;

        var document = new HtmlParser().ParseDocument(string.Empty);
        document.Body!.InnerHtml = html;
        var parts = PartsById(source);
        var rewrote = false;

        foreach (var element in document.QuerySelectorAll("img"))
        {
            var source1 = element.GetAttribute("src");
            if (source1 == null || !source1.StartsWith("cid:", StringComparison.OrdinalIgnoreCase)) continue;

            // Removes the four-character cid: prefix and any angle brackets at the ends, so
            // cid:<a@b> and cid:a@b both look up a@b.
            var id = source1[4..].Trim('<', '>');
            if (!parts.TryGetValue(id, out var part)) continue;

            using var bytes = new MemoryStream();
            // A part with no content decodes nothing, which leaves an empty base64 payload in the
            // data URI.
            part.Content?.DecodeTo(bytes);
            element.SetAttribute("src", $"data:{part.ContentType.MimeType};base64,{Convert.ToBase64String(bytes.ToArray())}");
            rewrote = true;
        }

        return rewrote ? document.Body.InnerHtml : html;
    }

    private static Dictionary<string, MimePart> PartsById(MimeMessage source)
    {
        var parts = new Dictionary<string, MimePart>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in source.BodyParts.OfType<MimePart>())
        {
            var id = part.ContentId;
            // When two parts carry the same id, the later one replaces the earlier one.
            if (id != null && id.Length > 0) parts[id.Trim('<', '>')] = part;
        }
        return parts;
    }
}
