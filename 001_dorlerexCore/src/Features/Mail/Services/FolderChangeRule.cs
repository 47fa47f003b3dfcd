/*
 * Decides whether a folder changed on the server by comparing its status answer, or the numbers of
 * an open folder, with stored FolderMarks. KindOf reads a whole round of answers first, and its
 * result is passed into Compare for each folder. AtOpen applies only the UID and count checks.
 */
using MailKit;

namespace dorlerex.Core.Features.Mail.Services;

/// Did a folder change since the store last recorded its marks, and how? The numbers are compared
/// only against what the same server said before.
public static class FolderChangeRule
{
    /// How a server marks change, read from a round of status answers: no HIGHESTMODSEQ anywhere is
    /// none, one value shared by every folder that reports one is account-wide, and differing
    /// values are per folder.
    public static ModSeqKind KindOf(IEnumerable<FolderStatus?> statuses)
    {
        // Nulls and zero mod-sequences are dropped. Example: 7, 7, 0 and null leave [7, 7], one
        // distinct value, so the kind is AccountWide.
        List<long> present = [ .. statuses.Where(status => status is not null && status.HighestModSeq > 0).Select(status => (long)status!.HighestModSeq) ];

        if (present.Count == 0)
            return ModSeqKind.None;

        // A single folder reporting a mod-sequence also counts as AccountWide.
        return present.Distinct().Count() == 1 ? ModSeqKind.AccountWide : ModSeqKind.PerFolder;
    }

    /// What a folder's own status answer means about the stored marks: a missing answer, a folder
    /// never synced, or changed numbers say so first; then the change marking the server offers
    /// decides, per folder by its HIGHESTMODSEQ and account-wide by the unread count.
    public static FolderChange Compare(FolderStatus? status, FolderMarks stored, ModSeqKind modSeq)
    {
        if (status is null)
            return FolderChange.NotAnswered;

        FolderChange numbers = CompareNumbers(status.UidValidity, status.UidNext, status.Count, stored);

        // A folder never synced, or changed numbers, take precedence whatever mod-sequences the
        // server offers.
        if (numbers != FolderChange.Unchanged)
            return numbers;

        // With no mod-sequences and the numbers unchanged, nothing tells whether flags changed.
        if (modSeq == ModSeqKind.None)
            return FolderChange.NoModSeq;

        if (modSeq == ModSeqKind.PerFolder)
        {
            // If either side lacks a mod-sequence, the result is NoModSeq instead of a comparison
            // against zero.
            if (status.HighestModSeq <= 0 || stored.HighestModSeq <= 0)
                return FolderChange.NoModSeq;

            return status.HighestModSeq != stored.HighestModSeq ? FolderChange.ModSeq : FolderChange.Unchanged;
        }

        // An account-wide value is shared by every folder, so it cannot single out this one; the
        // unread count decides instead.
        return status.Unread != stored.Unread ? FolderChange.Unread : FolderChange.Unchanged;
    }

    /// What a folder already open on this session says about itself, compared against the marks
    /// the store last recorded: the same numbers [Compare] reads, from what the open declared
    /// instead of what the last status request asked for.
    public static FolderChange AtOpen(IMailFolder folder, FolderMarks stored)
        => CompareNumbers((long)folder.UidValidity, folder.UidNext?.Id ?? 0, folder.Count, stored);

    private static FolderChange CompareNumbers(long uidValidity, long uidNext, int count, FolderMarks stored)
    {
        // A zero UID validity or a non-positive next UID means these marks were never recorded
        // from a server.
        if (stored.UidValidity == 0 || stored.UidNext <= 0)
            return FolderChange.NeverSynced;

        if (uidValidity != stored.UidValidity)
            return FolderChange.UidValidity;

        if (uidNext != stored.UidNext)
            return FolderChange.UidNext;

        // Example: same validity and same next UID, but a count of 40 stored against 41 now, gives
        // Count.
        return count != stored.Count ? FolderChange.Count : FolderChange.Unchanged;
    }
}
