/*
 * Folds stored message headers into one ranked entry per address, and filters those entries for a
 * completion dropdown. Build parses each header string into addresses and merges repeats by exact
 * address text, counting every appearance and keeping the latest date, while Better decides which
 * name survives. Matching filters the already ordered list without reordering it, so the ranking
 * Build produced is the order the dropdown shows.
 */
namespace dorlerex.Core.Features.Contacts.Completion;

using dorlerex.Core.Features.Mail.Services;

/// <summary>
/// One person the address book knows: keyed by their address, the name their messages have carried, how many messages put them
/// where they are, and when they last turned up.
/// </summary>
/// <seealso cref="AddressBook"/>
public sealed record KnownAddress(string Address, string Name, int Count, DateTimeOffset LastSeen);

/// <summary>
/// Who mail has been sent to and received from: the suggestions behind the To, Cc and Bcc fields. Built from nothing but the
/// headers already stored locally. A person is one address however many times it turns up. Where two messages name it
/// differently, a real name wins over the address standing in for one, and the longer of two real names wins.
/// </summary>
public static class AddressBook
{
    /// <summary>
    /// Folds the stored headers into people, most frequent first, then most recently seen, then by address.
    /// </summary>
    /// <param name="headers">Every stored message's From, To, Cc and Bcc, each paired with its date.</param>
    public static List<KnownAddress> Build(IEnumerable<(string Headers, DateTimeOffset Date)> headers)
    {
        Dictionary<string, KnownAddress> people =
            new Dictionary<string, KnownAddress>(StringComparer.Ordinal);

        foreach ((string address, DateTimeOffset date) in headers)
        {
            foreach (MailAddress typed in MailAddresses.Parse(address))
            {
                // Each parsed appearance adds one, so an address in both To and Cc of the same
                // message counts 2. LastSeen keeps the later date whatever order the input arrives
                // in. A name tie keeps the name already stored, so the first-seen name wins.
                people[typed.Address] = people.TryGetValue(typed.Address, out KnownAddress? kept)
                    ? kept with { Name = Better(kept.Name, typed.Name, kept.Address), Count = kept.Count + 1, LastSeen = date > kept.LastSeen ? date : kept.LastSeen }
                    : new KnownAddress(typed.Address, typed.Name, 1,
                        date);
            }
        }

        // Counts 5 and 3 put the 5 first. Equal counts put the newer LastSeen first. The final
        // ordinal address key makes the order repeatable when both count and date tie.
        return people.Values.OrderByDescending(person => person.Count)
                     .ThenByDescending(person => person.LastSeen)
                     .ThenBy(person => person.Address, StringComparer.Ordinal)
                     .ToList();
    }

    /// <summary>
    /// The people a field can offer for <paramref name="prefix"/>: matched anywhere in the name or the address, case-insensitively,
    /// and capped because no dropdown is readable with four hundred rows in it. A blank prefix matches everyone.
    /// </summary>
    public static IEnumerable<KnownAddress> Matching(IEnumerable<KnownAddress> people, string prefix, int take)
    {
        // Trimming makes a prefix of only spaces behave as blank, which matches everyone.
        string word = prefix.Trim();

        // Take keeps the first matches in the order given, so the highest-ranked people survive
        // the cap. A take of zero or less yields nothing, and the filter runs lazily each time the
        // result is enumerated.
        return people.Where(person => word.Length == 0 || person.Name.Contains(word, StringComparison.OrdinalIgnoreCase) || person.Address.Contains(word, StringComparison.OrdinalIgnoreCase))
                     .Take(take);
    }

    /// <summary>Prefers the name someone actually composed with over the address doubling for one, then the longer of two real ones.</summary>
    private static string Better(string kept, string offered, string address)
    {
        bool keptIsJustAddress = string.Equals(kept, address, StringComparison.OrdinalIgnoreCase);
        bool offeredIsJustAddress = string.Equals(offered, address, StringComparison.OrdinalIgnoreCase);

        return keptIsJustAddress == offeredIsJustAddress ? offered.Length > kept.Length ? offered : kept :
            keptIsJustAddress       ? offered : kept;
    }
}
