/*
 * Builds the editor's starting HTML from plain text. It normalizes line endings, wraps each line
 * in a paragraph with its markup characters escaped, and uses the editor's blank paragraph for
 * empty lines and for empty input.
 */
using System.Text;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Escapes a plain-text body into the HTML the composer's editor starts out holding.
/// </summary>
public static class HtmlFromText
{
    /// <summary>The editor's output for an empty document.</summary>
    public const string Empty = "<p><br></p>";

    /// <summary>
    /// One <c>&lt;p&gt;</c> per line.
    /// </summary>
    /// <remarks>
    /// An empty line becomes <c>&lt;p&gt;&lt;br&gt;&lt;/p&gt;</c>, which is what the
    /// editor produces for a blank one.
    /// </remarks>
    public static string Convert(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Empty;
        }

        // "\r\n" is replaced first so that it counts as one break, not two. For example,
        // "a\n\nb\n" splits into a, "", b, "" with count 3, and becomes
        // <p>a</p><p><br></p><p>b</p>.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        // A trailing newline ends a line rather than beginning an empty one.
        var count = lines[^1].Length == 0 ? lines.Length - 1 : lines.Length;

        var html = new StringBuilder();
        for (var i = 0; i < count; i++)
        {
            if (lines[i].Length == 0)
            {
                html.Append(Empty);
                continue;
            }

            html.Append("<p>");
            html.Append(Escape(lines[i]));
            html.Append("</p>");
        }

        return html.Length == 0 ? Empty : html.ToString();
    }

    /// <summary>
    /// Replaces the characters that would otherwise be read as markup, the apostrophe
    /// included.
    /// </summary>
    private static string Escape(string line)
    {
        // The ampersand is replaced first so that the entities added afterwards are not escaped
        // again; for example, "<" becomes "&lt;" rather than "&amp;lt;".
        return line.Replace("&", "&amp;")
                   .Replace("<", "&lt;")
                   .Replace(">", "&gt;")
                   .Replace("\"", "&quot;")
                   .Replace("'", "&#39;");
    }
}
