/*
 * Defines the fixed set of search parameters: free text plus six filters, each with a German name
 * written in the search line, optional aliases, a key and the question asked for its value. Find
 * checks a word against every name and alias of the filters, ignoring case, and returns the first
 * match in Filters order. Text is not in Filters, so Find never returns it.
 */
namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
/// The search language k-mail speaks - the properties a mail search can be filtered by
/// </summary>
public static class MailSearchGrammar
{
    /// <summary>
    /// Free text has no aliases and keeps the default value kind; since Find skips it, a line never
    /// carries it as a word:value pair.
    /// </summary>
    public static readonly MailSearchParameter Text = new("text", "text")
    {
        Prompt = "Wonach suchen?"
    };

    /// <summary>
    /// Find compares names and aliases, never keys, so the English key is repeated as an alias to
    /// let "from:" work next to "von:".
    /// </summary>
    public static readonly MailSearchParameter From = new("von", "from")
    {
        Aliases = ["from"],
        Value = MailSearchValueKind.Address,
        Prompt = "Von wem?"
    };

    public static readonly MailSearchParameter To = new("an", "to")
    {
        Aliases = ["to"],
        Value = MailSearchValueKind.Address,
        Prompt = "An wen?"
    };

    public static readonly MailSearchParameter Subject = new("betreff", "subject")
    {
        Aliases = ["subject"],
        Prompt = "Welcher Betreff?"
    };

    /// <summary>
    /// Both nach and seit, plus since, read as the start of the date range.
    /// </summary>
    public static readonly MailSearchParameter Since = new("nach", "since")
    {
        Aliases = ["seit", "since"],
        Value = MailSearchValueKind.Date,
        Prompt = "Ab wann?"
    };

    /// <summary>
    /// Only vor and before are names of this filter; its key is not among them.
    /// </summary>
    public static readonly MailSearchParameter Until = new("vor", "until")
    {
        Aliases = ["before"],
        Value = MailSearchValueKind.Date,
        Prompt = "Bis wann?"
    };

    public static readonly MailSearchParameter Folder = new("ordner", "folder")
    {
        Aliases = ["folder"],
        Value = MailSearchValueKind.Folder,
        Prompt = "In welchem Ordner?"
    };

    /// <summary>
    /// The properties a mail can be filtered by
    /// </summary>
    public static readonly IReadOnlyList<MailSearchParameter> Filters = [From, To, Subject, Since, Until, Folder];

    /// <summary>
    /// Every known property, free text first, followed by the filters
    /// </summary>
    public static readonly IReadOnlyList<MailSearchParameter> Parameters = [Text, ..Filters];

    /// <summary>
    /// The property a word makes up when written as <c>word:value</c>, or null
    /// when the word is not the name of a known property
    /// </summary>
    public static MailSearchParameter? Find(string word) =>
        Filters.FirstOrDefault(filter => filter.Names.Any(name => string.Equals(name, word, StringComparison.OrdinalIgnoreCase)));
}
