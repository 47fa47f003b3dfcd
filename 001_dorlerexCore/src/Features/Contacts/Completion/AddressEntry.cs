/*
 * Judges by shape alone whether a typed recipient word is finished, and whether completion help
 * should be shown. WantsHelp is true exactly when a word is non-blank and IsComplete rejects it.
 */
namespace dorlerex.Core.Features.Contacts.Completion;

/// <summary>Whether an address word is ready to leave: a display form closed with '>', or something, an @, then a domain with a dot in it.</summary>
public static class AddressEntry
{
    /// <summary>
    /// A check of shape rather than of addressable fact. A word ending in <c>&gt;</c> is taken as finished; otherwise it needs
    /// exactly one @, something before it, and something containing a dot after it, so <c>yes@no</c> is not yet complete.
    /// </summary>
    public static bool IsComplete(string typed)
    {
        // A null is treated as empty, which returns false.
        string word = (typed ?? string.Empty).Trim();

        if (word.Length == 0)
        {
            return false;
        }

        if (word.EndsWith('>'))
        {
            return true;
        }

        string[] parts = word.Split('@');

        return parts is [{ Length: > 0 }, var domain] && domain.Length > 0 && domain.Contains('.', StringComparison.Ordinal);
    }

    /// <summary>Whether the field is mid-address, which is the one time a dropdown is welcome rather than in the way.</summary>
    public static bool WantsHelp(string typed)
    {
        string word = (typed ?? string.Empty).Trim();

        return word.Length > 0 && !IsComplete(word);
    }
}
