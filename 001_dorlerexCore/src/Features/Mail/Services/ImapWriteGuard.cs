/*
 * Turns a stored folder validity number and the one the server reports into a verdict to refuse,
 * adopt or proceed, and then says which number, if any, to keep. Call Decide first, then pass its
 * verdict and the same server number to ValidityToStore.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Decides what the validity check found, and what it may cost.  Pure: the
/// protocol reads are elsewhere, testable without a server.
/// </summary>
public static class ImapWriteGuard
{
    /// <summary>
    /// On the server's own word.  Nothing on record yet adopts rather than
    /// refuses.  A stored differing number refuses; a matching one proceeds; a
    /// server that cannot say what its validity is refuses, since proceeding then
    /// is proceeding without the very guard.
    /// </summary>
    /// <param name="stored">The number on record; zero when nothing is.</param>
    /// <param name="server">Zero or less where the server cannot say.</param>
    public static ImapWriteVerdict Decide(long stored, long server)
    {
        // This is checked before the stored value, so a server reporting 0 or -1 refuses even when
        // nothing is on record, instead of adopting a number that means nothing.
        if (server <= 0)
        {
            return ImapWriteVerdict.Refuse;
        }

        if (stored == 0)
        {
            return ImapWriteVerdict.Adopt;
        }

        // For example, stored 7 with server 7 proceeds, and stored 7 with server 9 refuses.
        return stored == server ? ImapWriteVerdict.Proceed : ImapWriteVerdict.Refuse;
    }

    /// <summary>
    /// What to keep from a check.  An adoption keeps the number it adopted;
    /// every other verdict keeps nothing.
    /// </summary>
    public static long? ValidityToStore(ImapWriteVerdict verdict, long server)
        => verdict is ImapWriteVerdict.Adopt ? server : null;
}
