/*
 * Represents one row of a mail list, with computed properties that fall back to other fields when
 * optional values are empty, and pages through such rows. The pager asks the page loader for the
 * next page. If that page asks for older mail first and the sync service reports older mail may
 * exist, it runs the caller's fetch delegate and reloads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Data;

namespace dorlerex.Core.Features.Mail.Services {
    public sealed record MailListEntry(int ThreadId, int PlacementId, int MessageId, string EnvelopeMessageId, int AccountId, int FolderId, string From, string To, string Cc, string Bcc, string ListIdHeader, string DeliveredTo, string Subject, string PreviewText, DateTimeOffset Date, bool HasAttachments, MailMessageFlags Flags, bool IsOutgoing, bool IsDraft, string FolderLabel = "", int MessageCount = 1, string Participants = "", string AvatarFrom = "", IReadOnlyList<MailListEntry> Messages = null) {
        /// <summary>
        /// An empty AvatarFrom falls back to the From value.
        /// </summary>
        public string Avatar => AvatarFrom.Length > 0 ? AvatarFrom : From;
        public string SenderName => SenderNames.Display(From);
        /// <summary>
        /// An empty Participants falls back to the display name derived from From.
        /// </summary>
        public string Identity => Participants.Length > 0 ? Participants : SenderName;
        /// <summary>
        /// A null Messages list yields an empty array, so callers can enumerate without a null
        /// check.
        /// </summary>
        public IReadOnlyList<MailListEntry> Children => Messages ?? Array.Empty<MailListEntry>();
    }

    public sealed class MailListPager
    {
        private readonly MailPageLoader m_pages;
        private readonly ImapSyncService m_sync;

        public MailListPager(MailPageLoader pages, ImapSyncService sync)
        {
            m_pages = pages;
            m_sync = sync;
        }

        public async Task<MailPage> NextAsync(IMailListSource source, MailFilter filter, bool conversations, int already, Func<MailHeldRow?> held, MailWriteOverlay? writes, Func<CancellationToken, Task<int>> fetchOlder, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(fetchOlder);
            // The first load passes 0 as the fetched count because nothing older has been pulled
            // yet.
            var page = await m_pages.NextAsync(source, conversations, already, held, writes, 0, cancellationToken);
            if (page.FetchOlderFirst && await m_sync.MayHaveOlderAsync(source.Scope, filter, cancellationToken))
            {
                var fetched = await fetchOlder(cancellationToken);
                // Reloads with the same arguments plus the fetch delegate's count, replacing the
                // first page; otherwise the first page is returned unchanged.
                page = await m_pages.NextAsync(source, conversations, already, held, writes, fetched, cancellationToken);
            }
            return page;
        }

        public Task<int> FetchOlderAsync(IMailListSource source, MailFilter filter, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(source);
            return m_sync.FetchOlderAsync(source.Scope, filter, 100, cancellationToken);
        }
    }
}
