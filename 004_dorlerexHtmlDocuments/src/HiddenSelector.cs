namespace dorlerex.HtmlDocuments;


/// <summary>
///     A CSS selector, and how much of the document it picks out.
/// </summary>
/// <remarks>
///     <para>
///         The selector and its scope are one type, so a scope without a selector
///         cannot be spelled. A <c>string</c> still converts: it becomes a selector
///         under <see cref="HiddenScope.Element"/>.
///     </para>
/// </remarks>
public sealed record HiddenSelector(string Selector, HiddenScope Scope = HiddenScope.Element)
{
    /// <summary>
    ///     A selector entry that hides a single element.
    /// </summary>
    public static implicit operator HiddenSelector(string selector)
    {
        return new HiddenSelector(selector);
    }
}
