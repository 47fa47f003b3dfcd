/*
 * Turns a typed prefix into date completions. The prefix is first parsed as a date expression of
 * its own, then every fixed suggestion word that contains it is parsed as well, all against one
 * reading of today. Entries are reduced to one per day. Each completion carries the ISO date first
 * and the day written out in de-DE as its detail.
 */
using System.Globalization;
using dorlerex.Core.Common.Dates;
using dorlerex.Core.Features.CommandLine.Registry;

namespace dorlerex.Core.Features.CommandLine.Completion;

/// <summary>
/// Completes calendar days as written words — localised to de-DE. The label carries the day in ISO form, the detail
/// carries it written out.
///
/// The typed word is tried as a day of its own first; the suggested words follow when they contain it.
/// </summary>
public sealed class DateCompletionSource(Func<DateTimeOffset>? today = null) : ICompletionSource
{
    private readonly Func<DateTimeOffset> m_today = today ?? DateExpressionParser.Today;

    private static readonly string[] Suggested = ["heute", "gestern", "morgen"];

    public CommandValueKind Kind => CommandValueKind.Date;

    public Task<IReadOnlyList<CommandCompletion>> GetAsync(string prefix, CancellationToken cancellationToken)
    {
        // Today is read once, so the typed word and every suggestion resolve against the same
        // moment even across midnight.
        DateTimeOffset today = m_today();
        string word = prefix.Trim();

        List<ParsedDate> days = [];

        ParsedDate? typed = DateExpressionParser.Parse(word, today);
        if (typed is not null)
            days.Add(typed);

        // An empty word keeps all three suggestions, and OfType drops any word the parser returns
        // null for.
        days.AddRange(Suggested
            .Where(name => word.Length == 0 || name.Contains(word, StringComparison.OrdinalIgnoreCase))
            .Select(name => DateExpressionParser.Parse(name, today))
            .OfType<ParsedDate>());

        // DistinctBy keeps the first entry for each day, so the typed word's entry stays ahead of
        // a suggestion that lands on the same day.
        return Task.FromResult<IReadOnlyList<CommandCompletion>>(days
            .DistinctBy(day => day.Day)
            .Select(day => new CommandCompletion(Iso(day.Day), day.Display, Written(day.Day), "Allgemein", null, null, true, ""))
            .ToList());
    }

    private static string Iso(DateTimeOffset day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string Written(DateTimeOffset day) => day.ToString("dddd, dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE"));
}
