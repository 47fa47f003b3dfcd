namespace dorlerex.HtmlDocuments;

using System;
using System.Linq;
using AngleSharp.Dom;

/// <summary>
///     The remote resources an HTML document would fetch if it were displayed.
/// </summary>
/// <remarks>
///     <para>
///         A mail's HTML can ask for things the moment it is looked at: every one
///         of these is a request to the network, and for a legitimate mail almost
///         always to a third party that learns when the mail was opened and from
///         which network (<see href="https://en.wikipedia.org/wiki/Web_bug" />).
///     </para>
///     <para>
///         Read off the parsed document, so text that merely looks like an address
///         is not counted – a renderer fetches references, and a substring test
///         would say otherwise.
///     </para>
/// </remarks>
public static class RemoteResources
{
    /// <summary>
    ///     The remote references <paramref name="document"/> would fetch.
    ///     <para>
    ///         Order of first appearance, each address once: one counted twice is
    ///         two consents asked for one.
    ///     </para>
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         <paramref name="ignoring"/> sets aside an element and everything in it,
    ///         such as quoted content, so an address quoted from an earlier mail is not
    ///         counted again.
    ///     </para>
    /// </remarks>
    public static RemoteResourceReport Find(IDocument document, Func<IElement, bool>? ignoring = null)
    {
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var urls = new System.Collections.Generic.List<string>();

        bool Visible(IElement element)
        {
            for (IElement? current = element; current is not null; current = current.ParentElement)
            {
                if (ignoring?.Invoke(current) ?? false)
                {
                    return false;
                }
            }

            return true;
        }

        void Add(string? url)
        {
            if (IsRemote(url) && seen.Add(url!))
            {
                urls.Add(url!);
            }
        }

        // HTMLImageElement's src.
        foreach (var element in document.QuerySelectorAll("img").Where(Visible))
        {
            Add(element.GetAttribute("src"));
        }

        // Inline style, and the background attribute.
        foreach (var element in document.QuerySelectorAll("[style], [background]").Where(Visible))
        {
            Add(element.GetAttribute("background"));
            foreach (var url in UrlsIn(element.GetAttribute("style")))
            {
                Add(url);
            }
        }

        // Embedded style sheets.
        foreach (var element in document.QuerySelectorAll("style").Where(Visible))
        {
            foreach (var url in UrlsIn(element.TextContent))
            {
                Add(url);
            }
        }

        return urls.Count == 0 ? RemoteResourceReport.Empty : new RemoteResourceReport(urls);
    }

    /// <summary>
    ///     Whether <paramref name="url"/> names something a renderer would fetch from
    ///     the network, or is an inert reference (<c>cid:</c>, a fragment, a
    ///     <c>data:</c> media type…).
    ///     <para>Only absolute http and https addresses count.</para>
    /// </summary>
    public static bool IsRemote(string? url)
    {
        return !string.IsNullOrWhiteSpace(url)
               && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    ///     The scheme and host <paramref name="url"/> would fetch from, written the way
    ///     a user is asked to decide about it.
    ///     <para>
    ///         The whole <see cref="Uri.Host"/>: <c>mail.google.com</c> is not
    ///         <c>google.com</c>.
    ///     </para>
    ///     <para>
    ///         Null for anything <see cref="IsRemote"/> does not accept.
    ///     </para>
    /// </summary>
    public static string? OriginOf(string? url)
    {
        if (!IsRemote(url) || !Uri.TryCreate(url!.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }

        return uri.Scheme + "://" + uri.Host;
    }

    /// <summary>
    ///     The values of every <c>url(…)</c> in <paramref name="css"/>, quotes removed.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> UrlsIn(string? css)
    {
        if (string.IsNullOrWhiteSpace(css))
        {
            yield break;
        }

        var offset = 0;
        while (true)
        {
            var start = css.IndexOf("url(", offset, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                yield break;
            }

            var close = css.IndexOf(')', start);
            if (close < 0)
            {
                yield break;
            }

            yield return css[(start + 4)..close].Trim().Trim('"', '\'');
            offset = close + 1;
        }
    }
}

/// <summary>
///     What a document references remotely.
/// </summary>
/// <param name="Urls">
///     Every reference, once each, in the document's order.
/// </param>
public sealed record RemoteResourceReport(System.Collections.Generic.IReadOnlyList<string> Urls)
{
    /// <summary>
    ///     Nothing referenced.
    /// </summary>
    public static RemoteResourceReport Empty { get; } = new(Array.Empty<string>());

    /// <summary>
    ///     How many addresses there are: one fetch each if the document is shown.
    /// </summary>
    public int Count => Urls.Count;

    /// <summary>
    ///     Whether there is anything to ask about.
    /// </summary>
    public bool Any => Urls.Count > 0;

    /// <summary>
    ///     Who would be asked: each distinct origin once, in order of first
    ///     reference.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Origins => Urls
        .Select(RemoteResources.OriginOf)
        .Where(origin => origin is not null)
        .Select(origin => origin!)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();
}
