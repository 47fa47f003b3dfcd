namespace dorlerex.HtmlDocuments;

using System.Linq;
using AngleSharp.Dom;

/// <summary>
///     Removes from mail HTML what could run script or fetch something on its own.
/// </summary>
/// <remarks>
///     This client puts the whole document into the reply or into the content
///     view, so everything that could fetch something or run something must be
///     gone before it gets there.
///     Remote content is handled separately – that is a consent matter, not
///     a safety one – and <see cref="HtmlDocumentLoader"/> turns off fetching
///     altogether, so these two can be tested on their own.
/// </remarks>
public static class HtmlSanitiser
{
    private static readonly string[] Forbidden =
    {
        "script", "iframe", "frame", "frameset", "object", "embed", "applet", "noscript",
    };

    private static readonly string[] ForbiddenSchemes =
    {
        "javascript:", "vbscript:", "file:",
    };

    /// <summary>
    ///     The sanitiser, with a count of what it removed.
    /// </summary>
    public static SanitiserReport Clean(IDocument document)
    {
        var report = new SanitiserReport();

        foreach (var selector in Forbidden)
        {
            foreach (var element in document.QuerySelectorAll(selector).ToList())
            {
                element.Remove();
                report.Removed(selector);
            }
        }

        // Links to the outside of the document, style sheets among them.
        foreach (var element in document.QuerySelectorAll("link").ToList())
        {
            element.Remove();
            report.Removed("link");
        }

        foreach (var element in document.QuerySelectorAll("base").ToList())
        {
            element.Remove();
            report.Removed("base");
        }

        foreach (var element in document.QuerySelectorAll("meta[http-equiv]").ToList())
        {
            if (string.Equals(element.GetAttribute("http-equiv"), "refresh",
                    System.StringComparison.OrdinalIgnoreCase))
            {
                element.Remove();
                report.Removed("meta refresh");
            }
        }

        foreach (var element in document.QuerySelectorAll("*").ToList())
        {
            foreach (var attribute in element.Attributes.ToList())
            {
                if (attribute.Name.StartsWith("on", System.StringComparison.OrdinalIgnoreCase))
                {
                    element.RemoveAttribute(attribute.Name);
                    report.Removed("event handler");
                    continue;
                }

                if (IsForbiddenTarget(attribute.Value))
                {
                    element.RemoveAttribute(attribute.Name);
                    report.Removed("scripted url");
                }
            }
        }

        return report;
    }

    private static bool IsForbiddenTarget(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // The schemes must be matched ignoring case, and a parser is allowed
        // to skip over control characters when it decides what a URL is –
        // remove them before deciding.
        var collapsed = new string(
            value.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
        return ForbiddenSchemes.Any(scheme => collapsed.StartsWith(scheme, System.StringComparison.OrdinalIgnoreCase));
    }
}
