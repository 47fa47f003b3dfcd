/*
 * Checks a send's recipient list against the active test profile's allow-list, collecting every
 * refused address into one exception instead of stopping at the first.
 */
namespace dorlerex.Core.Common.TestRun;

/**
 * <summary>
 *   Refuses a send whose explicit To/Cc/Bcc names an address that no test profile allows. No
 *   profile - the situation of every run a human starts - means every address is allowed.
 * </summary>
 */
public sealed class RecipientGuard
{
    private readonly IReadOnlyList<string>? m_allowed;

    public RecipientGuard(TestProfile? profile) {
        m_allowed = profile?.AllowedRecipients;
    }

    /**
     * <summary>Decides a send to <paramref name="addresses"/>.</summary>
     * <exception cref="RecipientRefusedException">An address allowed by no entry of the profile.</exception>
     */
    public void Check(IEnumerable<string> addresses) {
        ArgumentNullException.ThrowIfNull(addresses);

        if(m_allowed is null) {
            return;
        }

        // Duplicates differing only in case are reported once, in the order they first appear.
        List<string> refused = addresses
            .Where(address => !IsAllowed(m_allowed, address))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if(refused.Count > 0) {
            throw new RecipientRefusedException(refused);
        }
    }

    private static bool IsAllowed(IReadOnlyList<string> allowed, string address) {
        int at = address.LastIndexOf('@');
        string? domain = at >= 0 ? address[at..] : null;

        // An address without any @ has no domain and can pass only by an exact, case-ignoring
        // match with an entry.
        return allowed.Any(entry =>
            string.Equals(entry, address, StringComparison.OrdinalIgnoreCase)
            || (entry.StartsWith('@') && string.Equals(entry, domain, StringComparison.OrdinalIgnoreCase))
        );
    }
}

/** <summary>Thrown by <see cref="RecipientGuard"/>, naming the refused addresses.</summary> */
public sealed class RecipientRefusedException : Exception
{
    public RecipientRefusedException(IReadOnlyList<string> addresses)
        : base($"Refused by the test profile: {string.Join(", ", addresses)}.") {
        Addresses = addresses;
    }

    public IReadOnlyList<string> Addresses { get; }
}
