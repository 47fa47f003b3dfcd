namespace dorlerex.HtmlDocuments;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;

/// <summary>
///     The beginning of a node's visible text: the few lines a quote boundary is
///     asked about.
/// </summary>
public static class LeadingText
{
    /// <summary>
    ///     The number of lines of leading text a detector compares.
    /// </summary>
    public const int Lines = 10;

    /// <summary>
    ///     The first <paramref name="lines"/> lines of visible text in
    ///     <paramref name="node"/>, with white space collapsed, without reading any
    ///     further into the document than they need.
    ///     <para>
    ///         Empty for a node that has no text at all – a ruler, an image – which
    ///         a detector treats as never matching.
    ///     </para>
    /// </summary>
    public static string Of(INode? node, int lines = Lines)
    {
        if (node is null || lines <= 0)
        {
            return string.Empty;
        }

        var built = new StringBuilder();
        var breaks = 0;
        Walk(node, built, ref breaks, lines);
        return Tidy(built.ToString(), lines);
    }

    private static void AppendBreak(StringBuilder built, ref int breaks)
    {
        // A second break with nothing between it and the previous one would make an
        // empty line, and the breaks that count are only the ones that end text.
        if (!HasContentSinceLastBreak(built))
        {
            return;
        }

        breaks++;
        built.Append('\n');
    }

    /// <summary>
    ///     Whether anything other than whitespace sits between the last break and the end
    ///     of <paramref name="built"/>.
    /// </summary>
    private static bool HasContentSinceLastBreak(StringBuilder built)
    {
        for (var i = built.Length - 1; i >= 0; i--)
        {
            if (built[i] == '\n')
            {
                return false;
            }

            if (!char.IsWhiteSpace(built[i]))
            {
                return true;
            }
        }

        return false;
    }

    private static void Walk(INode node, StringBuilder built, ref int breaks, int limit)
    {
        if (breaks >= limit)
        {
            return;
        }

        switch (node)
        {
            case IText text:
                AppendCollapsed(built, text.Data);
                break;

            case IElement element:
                WalkElement(element, built, ref breaks, limit);
                break;
        }
    }

    private static void WalkElement(IElement element, StringBuilder built, ref int breaks, int limit)
    {
        switch (element.LocalName)
        {
            case "script":
            case "style":
            case "head":
                return;

            case "br":
                AppendBreak(built, ref breaks);
                return;
        }

        // A space on either side keeps an element's text apart from its neighbours'.
        built.Append(' ');
        foreach (var child in element.ChildNodes)
        {
            Walk(child, built, ref breaks, limit);
            if (breaks >= limit)
            {
                return;
            }
        }

        built.Append(' ');
        if (BlockEnds.Contains(element.LocalName))
        {
            AppendBreak(built, ref breaks);
        }
    }

    /// <summary>
    ///     Appends <paramref name="data"/> with every run of white space made one space,
    ///     which source formatting would otherwise multiply up.
    /// </summary>
    private static void AppendCollapsed(StringBuilder built, string data)
    {
        var space = false;
        foreach (var c in data)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!space)
                {
                    built.Append(' ');
                }

                space = true;
            }
            else
            {
                built.Append(c);
                space = false;
            }
        }
    }

    private static string Tidy(string text, int limit)
    {
        return string.Join('\n',
            text.Split('\n')
                .Select(line => string.Join(' ', line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)))
                .Where(line => line.Length > 0)
                .Take(limit));
    }

    /// <summary>
    ///     The elements that end a line: block boundaries.
    /// </summary>
    private static readonly HashSet<string> BlockEnds = new(StringComparer.Ordinal)
    {
        "p", "div", "tr", "li", "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "table",
    };
}

/// <summary>
///     The start of a history that has not been written: the element it begins at,
///     and what there is to hide of it.
/// </summary>
public readonly record struct HistoryStart(IElement Element, HiddenScope Scope);

/// <summary>
///     Where a history begins, and what it comprises.
/// </summary>
/// <remarks>
///     <para>
///         Two questions are asked, in this order:
///     </para>
///     <list type="number">
///         <item>
///             <description>
///                 <b>Does the quote boundary recognise a block element's leading text?</b>
///                 The first such element starts a history that runs to the end of
///                 the body.
///             </description>
///         </item>
///         <item>
///             <description>
///                 <b>Does one of the selectors say where it begins?</b> Every match
///                 starts a history of the selector's scope; for a scope that runs on,
///                 the nodes that come after it are the rest of the history too
///                 (<see cref="After"/>).
///             </description>
///         </item>
///     </list>
///     <para>
///         Without a boundary only the selectors are asked, so the conservative
///         direction keeps whatever the document starts with visible.
///     </para>
/// </remarks>
public static class QuotedHistory
{
    /// <summary>
    ///     Where histories in <paramref name="document"/> begin.
    ///     <para>
    ///         The elements found are the document's own, not rebuilt ones.
    ///     </para>
    /// </summary>
    public static IReadOnlyList<HistoryStart> Find(
        IDocument document, IReadOnlyList<HiddenSelector> selectors, QuoteBoundary? boundary)
    {
        var starts = new List<HistoryStart>();

        // What the boundary finds goes first, ahead of what the selectors find.
        var allStarts = AskWhereTheHistoryStarts(document, boundary);
        if (allStarts is not null)
        {
            starts.Add(new HistoryStart(allStarts, HiddenScope.FromHereOn));
        }

        foreach (var entry in selectors ?? Array.Empty<HiddenSelector>())
        {
            IHtmlCollection<IElement> found;
            try
            {
                found = document.QuerySelectorAll(entry.Selector);
            }
            catch (DomException)
            {
                // A selector the parser refuses is skipped, so the rest of the list
                // is still read.
                continue;
            }

            starts.AddRange(found.Select(element => new HistoryStart(element, entry.Scope)));
        }

        return starts;
    }

    /// <summary>
    ///     The nodes that follow <paramref name="from"/>: those after it at every level up
    ///     to the body or the document element, in document order.
    /// </summary>
    /// <remarks>
    ///     This is what a client needs when a decision about whole nodes (what gets laid
    ///     out, what gets serialised) has to be made; <see cref="Mark"/> marks the same set.
    /// </remarks>
    public static IReadOnlyList<INode> After(IDocument document, IElement from)
    {
        var nodes = new List<INode>();
        INode current = from;
        while (current.Parent is { } parent)
        {
            for (var sibling = current.NextSibling; sibling is not null; sibling = sibling.NextSibling)
            {
                nodes.Add(sibling);
            }

            if (ReferenceEquals(parent, document.Body) || ReferenceEquals(parent, document.DocumentElement))
            {
                break;
            }

            current = parent;
        }

        return nodes;
    }

    /// <summary>
    ///     Marks <paramref name="starts"/> with <paramref name="attribute"/>: every start
    ///     element gets the attribute, and for a <c>FromHereOn</c> start every node after
    ///     it does too – elements directly, text with something in it by wrapping it in
    ///     a marked element.
    ///     <para>
    ///         Nothing removes the text: a style sheet decides what the mark does.
    ///     </para>
    /// </summary>
    public static void Mark(IDocument document, IEnumerable<HistoryStart> starts, string attribute)
    {
        foreach (var start in starts)
        {
            start.Element.SetAttribute(attribute, string.Empty);
            if (start.Scope != HiddenScope.FromHereOn)
            {
                continue;
            }

            foreach (var node in After(document, start.Element))
            {
                MarkNode(document, node, attribute);
            }
        }
    }

    private static void MarkNode(IDocument document, INode node, string attribute)
    {
        switch (node)
        {
            case IElement element:
                element.SetAttribute(attribute, string.Empty);
                break;

            case IText text when !string.IsNullOrWhiteSpace(text.Data) && text.Parent is { } parent:
                // Text cannot carry an attribute, so it is wrapped in an element that can.
                var markable = document.CreateElement("span");
                markable.SetAttribute(attribute, string.Empty);
                parent.InsertBefore(markable, text);
                markable.AppendChild(text);
                break;
        }
    }

    /// <summary>
    ///     The first element of the body, not inline, whose leading text the boundary
    ///     recognises, or <c>null</c> when nothing is recognised as a history.
    ///     <para>
    ///         <c>null</c> too when the body's own leading text is already recognised.
    ///     </para>
    /// </summary>
    private static IElement? AskWhereTheHistoryStarts(IDocument document, QuoteBoundary? boundary)
    {
        if (boundary is null || document.Body is not { } body)
        {
            return null;
        }

        if (boundary(LeadingText.Of(body)))
        {
            // A body recognised as a whole is not split at any of its elements.
            return null;
        }

        foreach (var element in body.Descendants<IElement>())
        {
            switch (ElementDisplay.Of(element.LocalName))
            {
                case "inline":
                    // Inline elements are never a starting point.
                    continue;
            }

            var startingPoint = LeadingText.Of(element);
            if (startingPoint.Length > 0 && boundary(startingPoint))
            {
                return element;
            }
        }

        return null;
    }
}
