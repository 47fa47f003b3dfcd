/*
 * Removes one earlier saved copy of a draft from the account's Drafts folder over an IMAP session,
 * and refuses whenever the message it would remove cannot be matched to that copy. RemoveAsync
 * opens Drafts read-write and compares the copy's stored UIDVALIDITY with the folder's. When they
 * agree, RemoveByUidAsync fetches the single stored UID and checks its Message-Id (or, if there is
 * none, its \Draft flag) before expunging it. When they differ, RemoveRenumberedAsync searches
 * Drafts by Message-Id and expunges every exact match except the UID that PresentUidIn reports for
 * the draft's present copy. Each refusal is logged and thrown as DraftUidReassignedException or
 * MailUidValidityChangedException, so the caller learns the copy was left in place.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.Extensions.Logging;
using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Removes a saved draft copy from the server's Drafts folder. A copy is only removed when it
/// can be confirmed to be the one that was saved.
/// </summary>
public sealed class DraftCopyRemover
{
    readonly ImapSessionProvider m_sessions;
    readonly ILogger<DraftCopyRemover> m_logger;

    public DraftCopyRemover(ImapSessionProvider sessions, ILogger<DraftCopyRemover> logger)
    {
        m_sessions = sessions;
        m_logger = logger;
    }

    /// <param name="copy">The copy saved before; its <see cref="SavedDraft.Uid"/> names the placement.</param>
    /// <param name="present">
    /// Where the draft presently lies, used when the folder was renumbered since the copy was
    /// saved.
    /// </param>
    public Task RemoveAsync(
        MailAccountEntity account,
        SavedDraft copy,
        DraftPresence present,
        CancellationToken cancellationToken = default
    ) =>
        m_sessions.UseAsync(
            account,
            async (client, token) =>
            {
                // A server that cannot name a Drafts folder gets the same treatment as one that
                // names none: a warning is logged and the method returns without throwing, so the
                // caller carries on as if the removal had finished.
                IMailFolder? drafts = null;
                try
                {
                    drafts = client.GetFolder(SpecialFolder.Drafts);
                }
                catch (NotSupportedException) { }

                if (drafts == null)
                {
                    m_logger.LogWarning(
                        "No drafts folder on account {AccountId}, the replaced draft stays",
                        account.Id
                    );
                    return;
                }

                // The folder is opened before anything else because drafts.UidValidity is only
                // meaningful on an open folder, and write access is needed for the expunge.
                await drafts.OpenAsync(FolderAccess.ReadWrite, token);

                // The copy's placement no longer holds once the folder has been renumbered since
                // it was saved: the UID is gone or now names another message altogether.
                // Removing by the stored number would take the wrong one.
                bool drifted = copy.Uid.Validity != 0 && copy.Uid.Validity != drafts.UidValidity;

                // Worked cases: a copy saved under validity 7 in a folder now at 9 takes the
                // renumbered path; a copy saved under 7 in a folder still at 7 is removed by UID;
                // a copy whose stored validity is 0 always goes by UID, whatever the folder
                // reports.
                if (!drifted)
                {
                    await RemoveByUidAsync(account, drafts, copy, token);
                }
                else
                {
                    await RemoveRenumberedAsync(account, drafts, copy, present, token);
                }
            },
            cancellationToken
        );

    /// <summary>
    /// Removes the one message at the stored UID, but only after the fetched envelope confirms it
    /// is the saved copy.
    /// </summary>
    async Task RemoveByUidAsync(
        MailAccountEntity account,
        IMailFolder drafts,
        SavedDraft copy,
        CancellationToken cancellationToken
    )
    {
        var uid = copy.Uid;
        var expectedMessageId = copy.MessageId;
        // Only envelope and flags are fetched, which is enough to confirm identity without
        // downloading the body; a UID the folder no longer holds yields an empty list rather than
        // an error.
        var summaries = await drafts.FetchAsync(
            new List<UniqueId> { uid },
            new FetchRequest(
                MessageSummaryItems.Envelope
                    | MessageSummaryItems.Flags
            ),
            cancellationToken
        );

        // A copy that is already gone counts as removed, so the method returns normally instead of
        // throwing.
        if (summaries.Count == 0)
        {
            m_logger.LogInformation(
                "Draft uid {Uid} is no longer in Drafts for account {AccountId}",
                uid,
                account.Id
            );

            return;
        }

        // The UID could have been reassigned by a UIDVALIDITY change in the meantime; never
        // remove a message that is not the one that was saved.
        if (expectedMessageId.Length == 0)
        {
            // A copy saved without a Message-Id has nothing to compare, so only its \Draft flag
            // vouches for it; a message that is not a draft is never removed.
            if (
                summaries[0].Flags
                    ?.HasFlag(MessageFlags.Draft) == true
            )
                m_logger.LogWarning(
                    "Removing draft uid {Uid} for account {AccountId} on its \\Draft flag alone: the saved copy carries no Message-Id",
                    uid,
                    account.Id
                );
            else
            {
                m_logger.LogWarning(
                    "Refusing to remove uid {Uid} for account {AccountId}: no Message-Id to confirm and the message is not a draft",
                    uid,
                    account.Id
                );
                // Actual is null when the message at the UID has no envelope or no Message-Id.
                throw new DraftUidReassignedException(
                    uid,
                    expectedMessageId,
                    summaries[0].Envelope?.MessageId
                );
            }
        }
        else if (
            !string.Equals(
                summaries[0].Envelope?.MessageId,
                expectedMessageId,
                StringComparison.Ordinal
            )
        )
        {
            // A message with no Message-Id also lands here, because null never equals a non-empty
            // expected id under ordinal comparison.
            var actual = summaries[0].Envelope?.MessageId;

            m_logger.LogWarning(
                "Refusing to remove draft uid {Uid} for account {AccountId}: it holds {Actual} rather than {Expected}",
                uid,
                account.Id,
                actual,
                expectedMessageId
            );

            throw new DraftUidReassignedException(uid, expectedMessageId, actual);
        }

        // Reached only once the message is confirmed, and the list names just this one UID, so
        // nothing else in Drafts is touched.
        await ImapExpunge.RemoveAsync(drafts, new List<UniqueId> { uid }, m_logger, cancellationToken);

        m_logger.LogInformation(
            "Removed draft uid {Uid} for account {AccountId}",
            uid,
            account.Id
        );
    }

    /// <summary>
    /// Removes a saved copy the folder has been renumbered beneath since.
    /// </summary>
    /// <remarks>
    /// The stored UID no longer names the copy, so the copy is looked up by its Message-Id
    /// among the drafts and only ever removed by a UID the server currently lists.
    /// </remarks>
    async Task RemoveRenumberedAsync(
        MailAccountEntity account,
        IMailFolder drafts,
        SavedDraft copy,
        DraftPresence present,
        CancellationToken cancellationToken
    )
    {
        // Without a Message-Id there is no way to locate the copy under the new numbering, so the
        // removal is refused outright.
        if (copy.MessageId.Length == 0)
        {
            // Nothing to find the copy by: the stored UID was voided by the renumbering and
            // there is no Message-Id to compare.
            m_logger.LogWarning(
                "Refusing to remove draft uid {Uid} for account {AccountId}: Drafts was renumbered to {UidValidity} and the copy carries no Message-Id to find it by",
                copy.Uid,
                account.Id,
                drafts.UidValidity
            );

            // The exception carries the folder name, the validity the copy was saved under and the
            // folder's current validity.
            throw new MailUidValidityChangedException(
                drafts.FullName,
                copy.Uid.Validity,
                drafts.UidValidity
            );
        }

        // The UID the folder knows the draft's present copy under, which must not be removed,
        // or nothing at all.
        var kept = PresentUidIn(account, drafts, copy, present);

        // The server-side search only narrows the candidates: a header "contains" match can also
        // hit a longer id, and the exact comparison below settles it; requiring \Draft keeps
        // ordinary messages out.
        IList<UniqueId> found = await drafts.SearchAsync(
            SearchQuery.HeaderContains("Message-Id", copy.MessageId).And(SearchQuery.Draft),
            cancellationToken
        );

        // When the search finds nothing, no fetch is sent and the list stays empty, which leads
        // straight to the no-copy branch.
        var summaries =
            found.Count == 0
                ? new List<IMessageSummary>()
                : await drafts.FetchAsync(
                    found,
                    new FetchRequest(MessageSummaryItems.Envelope),
                    cancellationToken
                );

        // Every placement with the exact Message-Id is a stale copy, except the one the draft
        // presently lies at.
        var stale = summaries
            .Where(summary =>
                string.Equals(summary.Envelope?.MessageId, copy.MessageId, StringComparison.Ordinal)
            )
            .Select(summary => summary.UniqueId)
            .Where(uid => kept == null || uid != kept.Value)
            .ToList();

        // Example: the search finds UIDs 12 and 15, both with the exact id, and kept is 15; then
        // stale is [12]. If only 15 had been found, stale would be empty and nothing would be
        // removed.
        if (stale.Count == 0)
        {
            m_logger.LogInformation(
                "Draft {MessageId} has no copy to remove in renumbered Drafts for account {AccountId}",
                copy.MessageId,
                account.Id
            );

            return;
        }

        // All stale UIDs are removed in one call, so several leftover copies from earlier saves go
        // together.
        await ImapExpunge.RemoveAsync(drafts, stale, m_logger, cancellationToken);

        m_logger.LogInformation(
            "Removed {Count} copies of draft {MessageId} found in renumbered Drafts for account {AccountId}",
            stale.Count,
            copy.MessageId,
            account.Id
        );
    }

    /// <summary>
    /// The UID the folder knows the draft's present copy under, or nothing when the draft is
    /// gone or its present copy belongs to another account. When the present copy is not known
    /// under the folder's current numbering, the removal is refused.
    /// </summary>
    UniqueId? PresentUidIn(
        MailAccountEntity account,
        IMailFolder drafts,
        SavedDraft copy,
        DraftPresence present
    )
    {
        // A draft that is gone has no copy to protect, so every exact match counts as stale.
        if (present is DraftPresence.Gone)
            return null;

        // A present copy held by another account cannot sit in this account's folder, so it
        // excludes nothing here.
        if (present is DraftPresence.CopyAt { Copy: var online })
        {
            if (online.AccountId != copy.AccountId)
                return null;

            // The present UID is trusted only when it was recorded under the folder's current
            // numbering; otherwise it could name some unrelated message.
            if (online.Uid.Validity == drafts.UidValidity)
                return online.Uid;
        }

        // Reached for a present copy recorded under an older validity or for any other presence
        // case; throwing here avoids removing what might be the draft's live copy.
        m_logger.LogWarning(
            "Refusing to remove draft uid {Uid} for account {AccountId}: Drafts was renumbered to {UidValidity} and the draft's present copy is not known under it",
            copy.Uid,
            account.Id,
            drafts.UidValidity
        );

        throw new MailUidValidityChangedException(
            drafts.FullName,
            copy.Uid.Validity,
            drafts.UidValidity
        );
    }
}
