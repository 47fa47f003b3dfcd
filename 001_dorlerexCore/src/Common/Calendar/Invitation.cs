/*
 * Holds one parsed invitation as an immutable record. Given the user's own addresses, it finds
 * which attendee entry is theirs and what answer that entry carries. Each positional parameter is
 * assigned to a property of the same name so the properties can carry documentation, and with
 * expressions can replace any of them. AnswerFrom is built on AttendeeFor, so both apply the same
 * filtering and normalisation of addresses.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// <para>Everything one inbound invitation says, independent of where it arrived from or what it
/// should be shown as. The mail side and the calendar side of the system both have their own
/// model of events; translating through this one keeps their differences from spreading.</para>
/// </summary>
public sealed record Invitation(
   InvitationMethod Method,
   string Uid,
   IcsProperty? RecurrenceId,
   DateTimeOffset? Occurrence,
   int Sequence,
   string Summary,
   string? Description,
   string? Location,
   DateTimeOffset Start,
   DateTimeOffset End,
   bool IsAllDay,
   bool IsRecurring,
   InvitationParticipant? Organiser,
   IReadOnlyList<InvitationParticipant> Attendees)
{
   /// <summary>
   /// Only the Request method makes the invitation answerable, as IsAnswerable shows.
   /// </summary>
   public InvitationMethod Method { get; init; } = Method;

   /// <summary>
   /// Identifies the event itself (RFC 5545 §3.8.4.7).
   /// </summary>
   public string Uid { get; init; } = Uid;

   /// <summary>
   /// Names one occurrence of a recurring event; absent for the whole series.
   /// </summary>
   public IcsProperty? RecurrenceId { get; init; } = RecurrenceId;

   /// <summary>
   /// When <see cref="RecurrenceId"/> is present, the moment of the occurrence it names. Kept
   /// apart so that matching compares instants rather than clock times.
   /// </summary>
   public DateTimeOffset? Occurrence { get; init; } = Occurrence;

   public int Sequence { get; init; } = Sequence;

   public string Summary { get; init; } = Summary;
   public string? Description { get; init; } = Description;
   public string? Location { get; init; } = Location;

   public DateTimeOffset Start { get; init; } = Start;
   public DateTimeOffset End { get; init; } = End;
   public bool IsAllDay { get; init; } = IsAllDay;

   /// <summary>
   /// <para>Whether the instance carries a <c>RRULE</c> (RFC 5545 §3.8.5.3) and is therefore one
   /// of several that share <see cref="Uid"/>.</para>
   /// 
   /// <para>Tracked separately from <see cref="RecurrenceId"/> because the two are independent:
   /// a series has an <c>RRULE</c> and no RECURRENCE-ID, while a single occurrence carries a
   /// RECURRENCE-ID and nothing from which to repeat.</para>
   /// </summary>
   public bool IsRecurring { get; init; } = IsRecurring;

   public InvitationParticipant? Organiser { get; init; } = Organiser;
   public IReadOnlyList<InvitationParticipant> Attendees { get; init; } = Attendees;

   /// <summary>
   /// Whether the recipient is asked to answer this message.
   /// </summary>
   public bool IsAnswerable => Method == InvitationMethod.Request;

   /// <summary>
   /// Whether <see cref="RecurrenceId"/> carries <c>RANGE=THISANDFUTURE</c> (RFC 5545 §3.8.4.4),
   /// naming the occurrence and every one that follows it rather than a single occurrence.
   /// </summary>
   public bool NamesFollowing => RecurrenceId?.ParameterIs("RANGE", "THISANDFUTURE") ?? false;

   /// <summary>
   /// <para>The attendee among <see cref="Attendees"/> that is one of <paramref name="addresses"/>.</para>
   /// 
   /// <para>CUAs MUST ensure that there is at most a single ATTENDEE property with a matching
   /// address on a component (RFC 5546 §3.2.3), so the first match is the only one. <c>null</c>
   /// when the mailbox is not an attendee at all.</para>
   /// 
   /// <para>The addresses are compared in the form <see cref="InvitationParticipant.Normalised"/>
   /// gives them; blank addresses are ignored.</para>
   /// </summary>
   public InvitationParticipant? AttendeeFor(IEnumerable<string> addresses)
   {
      // Blank addresses are removed before normalising, so a list of only blanks leaves the set
      // empty. The ordinal set matches only identical normalised strings.
      var wanted = addresses
         .Where(address => !string.IsNullOrWhiteSpace(address))
         .Select(InvitationParticipant.Normalised)
         .ToHashSet(StringComparer.Ordinal);

      // With no usable address there can be no match, so the attendees are not scanned.
      if (wanted.Count == 0)
         return null;

      // attendee.Address is looked up exactly as stored, so it matches only when it is already in
      // the form Normalised produces. With several matches, the one listed first wins.
      return Attendees.FirstOrDefault(attendee => wanted.Contains(attendee.Address));
   }

   /// <summary>
   /// <para>The answer that the attendee among <see cref="Attendees"/> holds, resolved by
   /// <see cref="AttendeeFor"/>.</para>
   /// 
   /// <para><see cref="InvitationAnswer.None"/> when there is no such attendee; anything that
   /// needs to tell that apart uses <see cref="AttendeeFor"/>.</para>
   /// </summary>
   public InvitationAnswer AnswerFrom(IEnumerable<string> addresses)
   {
      // A mailbox that is not an attendee and an attendee whose Answer is None give the same
      // result here.
      return AttendeeFor(addresses)?.Answer ?? InvitationAnswer.None;
   }
}
