/*
 * Finds the tables to wrap, skipping nested tables and ones floated by align. It collects them
 * into a list before changing anything, and then puts each one into a marked div that takes the
 * table's place.
 */
namespace dorlerex.Core.Common.Html;

using AngleSharp.Dom;

/// <summary>
/// Puts every table into a wrapper of its own, so that one that is wider than the frame
/// scrolls within it instead of putting a sideways scrollbar on the whole window.
/// </summary>
public static class TableScroll
{
    /// <summary>
    /// Marks the wrapper put around a table.
    /// </summary>
    public const string Attribute = "data-dorlerex-table";

    /// <remarks>
    /// Nested tables are not wrapped: they scroll with the table they are in.
    /// </remarks>
    public static void Apply(IDocument document)
    {
        // Collected first, so that putting a table into the wrapper is not changing the set
        // being read.
        foreach (var table in document.QuerySelectorAll("table").Where(IsWrappable).ToList())
        {
            // The attribute carries no value; its presence alone marks the wrapper.
            var wrapper = document.CreateElement("div");
            wrapper.SetAttribute(Attribute, string.Empty);

            // The wrapper goes in before the table first, and only then is the table moved into
            // it, so the wrapper ends up where the table was.
            table.Parent?.InsertBefore(wrapper, table);
            wrapper.AppendChild(table);
        }
    }

    /// <summary>
    /// Only a table that is not nested in another and is not aligned to the left or right
    /// of the text around it.
    /// </summary>
    static bool IsWrappable(IElement table) =>
        table.ParentElement?.Closest("table") is null &&
        !string.Equals(table.GetAttribute("align"), "left", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(table.GetAttribute("align"), "right", StringComparison.OrdinalIgnoreCase);
}
