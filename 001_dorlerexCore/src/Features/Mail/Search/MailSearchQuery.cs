/*
 * One planned mail search: free text, the filters of the search line, the account it is limited to
 * and the list's chip. The local search turns it into an FTS5 MATCH through Match, the server
 * search into its terms, and the list session takes its Scope. A Since is inclusive, an Until
 * exclusive, both midnights.
 */
using dorlerex.Core.Features.Mail.Services;

namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
/// What a mail search looks for, made by <see cref="MailSearchPlan.For(string, IReadOnlyList{MailFolderInfo}, int?, MailFilter)"/>.
/// </summary>
/// <param name="Text">Words looked for anywhere in the message.</param>
/// <param name="From">Words looked for in the sender.</param>
/// <param name="To">Words looked for in the recipients.</param>
/// <param name="Subject">Words looked for in the subject.</param>
/// <param name="Since">The first day searched, from its midnight on.</param>
/// <param name="Until">The midnight the search ends before.</param>
/// <param name="Folder">The folder searched, or null for every folder.</param>
/// <param name="AccountId">The account searched, or null for every account.</param>
/// <param name="Chip">The list's filter chip.</param>
public sealed record MailSearchQuery(
    string? Text,
    string? From,
    string? To,
    string? Subject,
    DateTimeOffset? Since,
    DateTimeOffset? Until,
    MailSearchFolder? Folder,
    int? AccountId,
    MailFilter Chip)
{
    /// <summary>
    /// The list the results are shown as: the role searched, the one folder named, or the inbox
    /// of the account or of every account.
    /// </summary>
    public MailListScope Scope => Folder switch
    {
        MailSearchFolder.Role role => MailListScope.For(AccountId, role.Value),
        MailSearchFolder.Named { Folders.Count: 1 } named => named.Folders[0].Scope,
        _ => MailListScope.For(AccountId, MailFolderRole.Inbox),
    };

    /// <summary>Nothing to search for: no word, no date, no folder and no chip.</summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Text) && string.IsNullOrWhiteSpace(From)
        && string.IsNullOrWhiteSpace(To) && string.IsNullOrWhiteSpace(Subject)
        && Since is null && Until is null && Folder is null && Chip == MailFilter.All;

    /// <summary>
    /// The FTS5 MATCH expression for the words of the query, each filter aimed at its column; null
    /// when the query has no words.
    /// </summary>
    public string? Match() => FtsQuery.All(
        FtsQuery.Match(Text),
        FtsQuery.MatchIn(FtsQuery.Column(MailSearchField.From), From),
        FtsQuery.MatchIn(FtsQuery.Column(MailSearchField.To), To),
        FtsQuery.MatchIn(FtsQuery.Column(MailSearchField.Subject), Subject));

    /// <summary>
    /// The query for the log: which parts it holds, its chip and its account, but not the words.
    /// </summary>
    public string Describe()
    {
        List<string> parts = [];

        if (!string.IsNullOrWhiteSpace(Text)) parts.Add("text");
        if (!string.IsNullOrWhiteSpace(From)) parts.Add("from");
        if (!string.IsNullOrWhiteSpace(To)) parts.Add("to");
        if (!string.IsNullOrWhiteSpace(Subject)) parts.Add("subject");
        if (Since is not null) parts.Add("since");
        if (Until is not null) parts.Add("until");
        if (Folder is not null) parts.Add("folder");

        return $"[{string.Join(", ", parts)}] chip {Chip} account {AccountId?.ToString() ?? "all"}";
    }
}
