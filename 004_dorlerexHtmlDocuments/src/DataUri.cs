namespace dorlerex.HtmlDocuments;

using System;
using System.Linq;
using System.Text;

/// <summary>
///     A little about data urls, because they are the other half of
///     <see cref="RemoteResources"/>.
///     <para>
///         Inline media can come as a data url:
///         <c>data:image/png;base64,iVBOR…</c> or the unencoded <c>data:,Hello</c>.
///         They carry their bytes in the text, and cost nothing to fetch.
///     </para>
/// </summary>
public static class DataUri
{
    /// <summary>
    ///     Whether <paramref name="url"/> is a data url.
    ///     <para>
    ///         Case blind, because the scheme is.
    ///     </para>
    /// </summary>
    public static bool IsDataUri(string? url)
    {
        return url is not null && url.TrimStart().StartsWith("data:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    ///     The bytes a data url carries, decoded.
    ///     <para>
    ///         <c>null</c> if <paramref name="url"/> is not a data url, has no comma,
    ///         or its base64 payload cannot be read.
    ///     </para>
    /// </summary>
    public static byte[]? Read(string? url)
    {
        if (!TrySplit(url, out var header, out var payload))
        {
            return null;
        }

        try
        {
            if (header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
            {
                // Mail sources break base64 over lines; the white space goes first.
                return Convert.FromBase64String(new string(payload.Where(c => !char.IsWhiteSpace(c)).ToArray()));
            }

            // Everything else is percent escaped text.
            return Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    ///     The media type a data url declares, without its parameters.
    ///     <para>
    ///         <c>"image/png"</c> rather than the header verbatim, because
    ///         <c>"image/png; name=pixel.png"</c> has never matched a list of names.
    ///     </para>
    ///     <para>
    ///         <c>null</c> if <paramref name="url"/> is not a data url, or declares no type.
    ///     </para>
    /// </summary>
    public static string? MediaType(string? url)
    {
        if (!TrySplit(url, out var header, out var payload))
        {
            return null;
        }

        var separator = header.IndexOf(';');
        var type = (separator < 0 ? header : header[..separator]).Trim();
        return type.Length == 0 ? null : type;
    }

    /// <summary>
    ///     The header between <c>data:</c> and the comma, and the payload after it.
    ///     <para>
    ///         False for anything that is not a data url, or one without its comma.
    ///     </para>
    /// </summary>
    private static bool TrySplit(string? url, out string header, out string payload)
    {
        header = "";
        payload = "";

        if (!IsDataUri(url))
        {
            return false;
        }

        var value = url!.Trim();
        var comma = value.IndexOf(',');
        if (comma < 0)
        {
            return false;
        }

        header = value[5..comma]; // after "data:"
        payload = value[(comma + 1)..];
        return true;
    }
}
