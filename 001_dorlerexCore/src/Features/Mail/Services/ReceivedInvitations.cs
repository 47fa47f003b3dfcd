/*
 * Answers a meeting invitation found in a stored message. AnswerAsync resolves the placement to
 * its account and parses the invitation from the message. It then asks InvitationAnswerFlow for
 * the answer already on record and passes a request built from these to the flow. A missing
 * placement and a message without an invitation are both rejected with an ArgumentException naming
 * placementId.
 */
using dorlerex.Core.Common.Calendar;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
///     Answering an invitation that arrived by e-mail. The answer is handed to the invitation
///     flow together with the answer already known for the meeting and, where the meeting names
///     its following occurrences, the series scope.
/// </summary>
public sealed class ReceivedInvitations
{
    readonly MailQueryService m_query;

    readonly MessageBodyService m_bodies;

    readonly InvitationAnswerFlow m_flow;

    public ReceivedInvitations(MailQueryService query, MessageBodyService bodies,
        InvitationAnswerFlow flow)
    {
        m_query = query;
        m_bodies = bodies;
        m_flow = flow;
    }

    /// <summary>
    ///     Answers the invitation carried by the message at the placement.
    /// </summary>
    public async Task AnswerAsync(int placementId, InvitationAnswer answer,
        CancellationToken cancellationToken = default)
    {
        var entry = await m_query.GetPlacementEntryAsync(placementId, cancellationToken)
                    ?? throw new ArgumentException($"No message at placement {placementId}.", nameof(placementId));
        var message = await m_bodies.GetMimeMessageAsync(placementId, cancellationToken);
        var invitation = MessageInvitation.Read(message)
                         ?? throw new ArgumentException($"The message at placement {placementId} carries no invitation.",
                             nameof(placementId));
        // Only the known answer is used; the first element of the pair is discarded.
        var (_, known) = await m_flow.KnownAsync(entry.AccountId, invitation.Meeting, cancellationToken);
        // The series scope is set only when the meeting names following occurrences; otherwise it
        // stays null.
        var scope = invitation.Meeting.NamesFollowing ? AnswerScope.Following : (AnswerScope?)null;
        // The meeting key and the message origin both use the entry's account, which ties the
        // answer to the account that received the invitation.
        await m_flow.AnswerAsync(new AnswerRequest(MeetingKey.Of(entry.AccountId, invitation.Meeting), answer, known,
            new AnswerOrigin.Message(entry.AccountId, invitation), scope));
    }
}
