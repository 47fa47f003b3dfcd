/*
 * Models where an answer came from as exactly two cases, told apart by type.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>Where an answer press came from: an invitation message or a stored
/// event.</summary>
public abstract record AnswerOrigin
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so Message and StoredEvent are
    /// the only possible origins.
    /// </summary>
    private AnswerOrigin()
    {
    }

    /// <summary>An invitation message carrying the received invitation, in the
    /// mailbox of the account ’AccountId’ names.</summary>
    public sealed record Message(int AccountId, ReceivedInvitation Received) : AnswerOrigin;

    /// <summary>A stored event, which says whether it lives on the account’s primary
    /// calendar.</summary>
    public sealed record StoredEvent(int EventId, bool OnPrimaryCalendar) : AnswerOrigin;
}
