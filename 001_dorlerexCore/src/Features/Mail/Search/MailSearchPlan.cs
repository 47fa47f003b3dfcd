/*
 * Plans a mail search from a typed line or from the chips of the search verb. Both are read into
 * one value per grammar key; dates go through DateExpressionParser and a folder is a role when its
 * word names one, otherwise every folder of that name. A date or folder that cannot be read
 * refuses the search with a sentence, and a line that asks for nothing plans no search at all.
 */
using dorlerex.Core.Common.Dates;
using dorlerex.Core.Features.Mail.Services;

namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
/// What a search line comes to: a query to run, a refusal, or nothing to search for.
/// </summary>
public abstract record MailSearchPlan
{
    /// <summary>
    /// Private, so the three nested records are the only plans.
    /// </summary>
    private MailSearchPlan()
    {
    }

    /// <summary>The search to run, with the line that writes it.</summary>
    /// <param name="Query">What is searched for.</param>
    /// <param name="Line">The query written back as a search line.</param>
    public sealed record Run(MailSearchQuery Query, string Line) : MailSearchPlan;

    /// <summary>The search cannot run.</summary>
    /// <param name="Sentence">What the user is told.</param>
    public sealed record Refused(string Sentence) : MailSearchPlan;

    /// <summary>The line asks for nothing.</summary>
    public sealed record Nothing() : MailSearchPlan;

    /// <summary>The plan for a typed search line.</summary>
    public static MailSearchPlan For(
        string line, IReadOnlyList<MailFolderInfo> folders, int? accountId, MailFilter chip) =>
        For(MailSearchText.Read(line), folders, accountId, chip);

    /// <summary>The plan for the search's values, keyed by <see cref="MailSearchParameter.Key"/>.</summary>
    public static MailSearchPlan For(
        IReadOnlyDictionary<string, string> chips, IReadOnlyList<MailFolderInfo> folders, int? accountId, MailFilter chip)
    {
        ArgumentNullException.ThrowIfNull(chips);
        ArgumentNullException.ThrowIfNull(folders);

        string? text = Value(MailSearchGrammar.Text);
        string? from = Value(MailSearchGrammar.From);
        string? to = Value(MailSearchGrammar.To);
        string? subject = Value(MailSearchGrammar.Subject);
        string? since = Value(MailSearchGrammar.Since);
        string? until = Value(MailSearchGrammar.Until);
        string? folder = Value(MailSearchGrammar.Folder);

        if (text is null && from is null && to is null && subject is null && since is null && until is null && folder is null)
            return new Nothing();

        DateTimeOffset today = DateExpressionParser.Today();
        ParsedDate? sinceDay = DateExpressionParser.Parse(since, today);
        ParsedDate? untilDay = DateExpressionParser.Parse(until, today);

        if (since is not null && sinceDay is null)
            return new Refused($"\"{since}\" ist kein Datum.");

        if (until is not null && untilDay is null)
            return new Refused($"\"{until}\" ist kein Datum.");

        MailSearchFolder? searched = null;
        if (folder is not null)
        {
            if (MailFolderLabels.Role(folder) is { } role)
            {
                searched = new MailSearchFolder.Role(role);
            }
            else
            {
                // Several accounts may have a folder of this name; the search looks in all of them
                // unless it is limited to one account.
                List<MailFolderInfo> named = [.. folders.Where(f =>
                    string.Equals(f.Name, folder, StringComparison.OrdinalIgnoreCase)
                    && (accountId is not { } account || f.AccountId == account))];

                if (named.Count == 0)
                    return new Refused($"Einen Ordner \"{folder}\" gibt es nicht.");

                searched = new MailSearchFolder.Named(folder, named);
            }
        }

        var query = new MailSearchQuery(text, from, to, subject, sinceDay?.Day, untilDay?.Day, searched, accountId, chip);

        return new Run(query, MailSearchLineWriter.Write(query));

        string? Value(MailSearchParameter parameter) =>
            chips.TryGetValue(parameter.Key, out string? value) && !string.IsNullOrWhiteSpace(value)
                ? value.Trim()
                : null;
    }
}
