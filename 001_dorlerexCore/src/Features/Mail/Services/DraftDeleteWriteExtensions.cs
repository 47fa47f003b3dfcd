/*
 * Converts a saved draft copy to and from the flat DraftDeleteWrite record so that an unsettled
 * removal can be queued and retried later. The UniqueId is split into its id and validity on the
 * way in and rebuilt on the way out, so a round trip returns the same account, placement and
 * Message-Id.
 */
using dorlerex.Core.Common.Writes;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The conversion between a draft copy whose removal did not take and its durable queued form.
/// </summary>
public static class DraftDeleteWriteExtensions
{
    /// <param name="copy">The copy whose removal has no settled outcome.</param>
    public static DraftDeleteWrite ToDeleteWrite(this SavedDraft copy)
    {
        // The UniqueId is flattened into its id and validity, because the queued form keeps plain
        // values.
        return new DraftDeleteWrite(
            copy.AccountId,
            copy.Uid.Id,
            copy.Uid.Validity,
            copy.MessageId
        );
    }

    /// <param name="write">The durable form read back from the queue.</param>
    public static SavedDraft ToCopy(this DraftDeleteWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);

        // MailKit's UniqueId constructor takes the validity first and the id second, which is the
        // reverse of the order the record stores them in.
        return new SavedDraft(
            write.AccountId,
            new MailKit.UniqueId(write.UidValidity, write.Uid),
            write.MessageId
        );
    }
}
