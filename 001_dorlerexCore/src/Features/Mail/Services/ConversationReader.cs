/*
 * Turns a stored conversation into the reading view. The list session yields the entries, and each
 * entry becomes a card; the entries also give the subject, the participant line and the message
 * count. Cards are built one at a time in entry order. Each account's own addresses are fetched
 * once and reused for that account's later entries. A card starts from list data alone and is then
 * filled in from the parsed message; if parsing fails, the plain card is kept with a status text.
 */
using System.Globalization;

using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Features.Mail.Rendering;
using dorlerex.Shared.Data;

using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

public sealed class ConversationReader(MailListSessions           lists,
                                       MessageBodyService         bodies,
                                       MessageContent             content,
                                       MailQueryService           query,
                                       ComposeDrafts              drafts,
                                       InvitationAnswerFlow       answers,
                                       ShownInvitations           shown,
                                       Common.Mail.AccountAddresses addresses,
                                       TimeProvider               time,
                                       ILogger<ConversationReader> logger)
{
    /// <summary>
    /// Entries arrive newest first, which Subject relies on, since it reads the subject of entry
    /// zero.
    /// </summary>
    public async Task<ReadingConversation> ReadAsync(int             listId,
                                                     string          key,
                                                     CultureInfo     culture,
                                                     CancellationToken cancellationToken = default)
    {
        var entries    = await lists.Get(listId).ConversationAsync(key, cancellationToken);
        var cards      = new List<ReadingCard>(entries.Count);
        // Own addresses are cached per account id, so a thread of five messages from two accounts
        // costs two lookups, not five.
        var addressesBy = new Dictionary<int, List<string>>();

        foreach (var entry in entries)
        {
            if (!addressesBy.TryGetValue(entry.AccountId, out var own))
            {
                own = await addresses.ForAsync(entry.AccountId, cancellationToken);

                addressesBy[entry.AccountId] = own;
            }

            cards.Add(await CardAsync(entry, own, culture, cancellationToken));
        }

        // Reversing hands the senders over oldest first, so the participant line starts with
        // whoever wrote first.
        return new ReadingConversation(ConversationText.Subject(entries),
                                       ConversationText.Participants(entries.Reverse()
                                                                            .Select(entry => entry.From)),
                                       ConversationText.CountText(entries.Count),
                                       cards);
    }

    /// <summary>
    /// Only drafts get an id. The placement's message id is looked up and passed to
    /// drafts.IdCarrying, and a missing or empty id leaves the card without a draft link.
    /// </summary>
    async Task<Guid?> DraftIdAsync(MailListEntry entry, CancellationToken cancellationToken)
    {
        if (!entry.IsDraft)
            return null;

        var id = await query.GetPlacementMessageIdAsync(entry.PlacementId, cancellationToken);

        return id is { Length: > 0 } ? drafts.IdCarrying(id) : null;
    }

    /// <summary>
    /// The dated card when a message carries one, its answer already known; null for the others.
    /// </summary>
    async Task<InvitationLines?> InvitationLinesAsync(int             placementId,
                                                      int             accountId,
                                                      MimeKit.MimeMessage message,
                                                      CultureInfo     culture,
                                                      CancellationToken cancellationToken)
    {
        // Messages without an invitation return null at once, before any answer lookup.
        if (MessageInvitation.Read(message) is not { } received)
            return null;

        var (key, answer) = await answers.KnownAsync(accountId, received.Meeting, cancellationToken);

        // Only a known key registers the placement with shown; the lines are built whether or not
        // an answer exists.
        if (key is not null)
            shown.Show(placementId, key);

        return InvitationLines.Of(received.Meeting, culture, answer);
    }

    async Task<ReadingCard> CardAsync(MailListEntry entry, IReadOnlyList<string> accountAddresses, CultureInfo culture,
                                      CancellationToken cancellationToken)
    {
        // The card is first filled from list data only, with no remote state, no attachments, no
        // invitation and no status, so it stands on its own if the message cannot be read.
        var from       = CardFace.Of(entry);
        var card = new ReadingCard(entry.PlacementId,
                                   RecipientRowBuilder.Sender(entry),
                                   RecipientRowBuilder.SenderWords(entry),
                                   from.Initials,
                                   from.Hue,
                                   MailRows.TimeText(entry.Date, time.GetLocalNow().Date),
                                   "An:",
                                   RecipientRowBuilder.Build(entry, accountAddresses),
                                   from.Unread,
                                   entry.Flags.HasFlag(MailMessageFlags.Flagged),
                                   null,
                                   Array.Empty<CardAttachment>(),
                                   null,
                                   null,
                                   MessageExportService.SuggestFileName(entry.Subject),
                                   from.IsDraft,
                                   await DraftIdAsync(entry, cancellationToken));

        try
        {
            var message    = await bodies.GetMimeMessageAsync(entry.PlacementId, cancellationToken);
            var invitation = await InvitationLinesAsync(entry.PlacementId, entry.AccountId, message, culture, cancellationToken);

            return card with
            {
                Remote     = await content.RemoteStateAsync(message, cancellationToken),
                Attachments = [..MessageAttachments.List(message).Select((file, index) =>
                    new CardAttachment(index,
                                       file.Name,
                                       file.SizeText,
                                       file.IconKey,
                                       Common.Mail.AttachmentIconRule.HasPreview(file.Name)))],
                Invitation = invitation,
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "Reading placement {PlacementId} for its card failed", entry.PlacementId);

            return card with { Status = MessageLoadWords.For(exception) };
        }
    }
}
