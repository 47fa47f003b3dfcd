using AngleSharp.Dom;

namespace dorlerex.HtmlDocuments;

/// <summary>
/// Whether an inline element counts as hidden text on its own, or whether it starts a
/// hidden run that swallows everything after it.
/// </summary>
public enum HiddenScope
{
    /// <summary>Only this element is wiped - it is all the hidden content there is.</summary>
    Element,

    /// <summary>This element and everything that follows it is swallowed.</summary>
    FromHereOn,
}

/// <summary>Decides whether a reply quote starts at this element.</summary>
public delegate bool QuoteBoundary(string elementText);
