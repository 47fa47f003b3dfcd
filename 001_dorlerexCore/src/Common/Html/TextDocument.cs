/*
 * Makes an element for plain text, styled so its line breaks are kept and long lines wrap.
 */
namespace dorlerex.Core.Common.Html;

/// <summary>
/// How lines of plain text stand in a frame: every line break kept, and long lines wrapped
/// to the width of the frame.
/// </summary>
public static class TextDocument
{
    const string Preformatted = "white-space:pre-wrap";

    /// <summary>
    /// The element name is put in as given, at both the opening and closing tag.
    /// </summary>
    public static string Of(string text, string element = "div") => $"<{element} style=\"{Preformatted}\">{Lines(text)}</{element}>";

    /// <remarks>
    /// Every kind of line end is turned into <c>\n</c> before the links in the text are marked up.
    /// </remarks>
    static string Lines(string text) => TextLinks.Markup(text.ReplaceLineEndings("\n"));
}
