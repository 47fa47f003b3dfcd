namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
/// A filterable property of a mail search - the <b>to</b> in <c>to:example.com</c>
/// </summary>
/// <param name="Name">The name that is used within a search line</param>
/// <param name="Key">The key of the filter</param>
public sealed record MailSearchParameter(string Name, string Key)
{
    /// <summary>
    /// Other names the filter is known by
    /// </summary>
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The kind of value the filter takes
    /// </summary>
    public MailSearchValueKind Value { get; init; }

    /// <summary>
    /// The question asked when the filter's value is prompted for
    /// </summary>
    public required string Prompt { get; init; }

    /// <summary>
    /// All names the filter is known by
    /// </summary>
    public IEnumerable<string> Names => [Name, ..Aliases];
}
