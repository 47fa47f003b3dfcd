namespace dorlerex.HtmlDocuments;

using System;

/// <summary>
///     The CSS display of HTML elements, by name, as the default rendering lays
///     them out.
///     <para>
///         History detection looks for starting points only in elements that are
///         not inline.
///     </para>
///     <para>
///         The table is deliberately small. Every name that is not in it is laid
///         out as inline: an unknown name must not be promoted to a box boundary.
///     </para>
/// </summary>
public static class ElementDisplay
{
    private static readonly System.Collections.Generic.Dictionary<string, string> Table =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["html"] = "block",
            ["body"] = "block",
            ["div"] = "block",
            ["p"] = "block",
            ["h1"] = "block",
            ["h2"] = "block",
            ["h3"] = "block",
            ["h4"] = "block",
            ["h5"] = "block",
            ["h6"] = "block",
            ["ul"] = "block",
            ["ol"] = "block",
            ["dl"] = "block",
            ["dd"] = "block",
            ["dt"] = "block",
            ["li"] = "list-item",
            ["blockquote"] = "block",
            ["pre"] = "block",
            ["hr"] = "block",
            ["address"] = "block",
            ["article"] = "block",
            ["aside"] = "block",
            ["section"] = "block",
            ["header"] = "block",
            ["footer"] = "block",
            ["nav"] = "block",
            ["main"] = "block",
            ["figure"] = "block",
            ["figcaption"] = "block",
            ["fieldset"] = "block",
            ["form"] = "block",
            ["center"] = "block",

            // Tables.
            ["table"] = "table",
            ["thead"] = "table-row-group",
            ["tbody"] = "table-row-group",
            ["tfoot"] = "table-row-group",
            ["tr"] = "table-row",
            ["td"] = "table-cell",
            ["th"] = "table-cell",
            ["caption"] = "table-caption",
            ["colgroup"] = "table-column-group",
            ["col"] = "table-column",

            // Never part of the flow at all.
            ["head"] = "none",
            ["title"] = "none",
            ["style"] = "none",
            ["script"] = "none",
            ["meta"] = "none",
            ["link"] = "none",
            ["base"] = "none",
        };

    /// <summary>
    ///     The display of the element with the given (case blind, HTML) name.
    ///     <para>
    ///         <c>"inline"</c> for an element it does not know, which is the safe
    ///         direction: an unrecognised tag can only add text to the flow, never
    ///         manufacture a starting point.
    ///     </para>
    /// </summary>
    public static string Of(string elementName)
    {
        return Table.GetValueOrDefault(elementName, "inline");
    }
}
