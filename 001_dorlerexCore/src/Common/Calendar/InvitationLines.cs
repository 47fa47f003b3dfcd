/*
 * Builds the ready-worded lines shown above an invitation message from an Invitation, a culture
 * and a KnownAnswer. Of passes each field to InvitationLabels for its wording and to EventTimeText
 * for the time. It takes the shown answer from the KnownAnswer rather than from the attendee list.
 * PeopleLine reduces the attendee list to a single total with a count for each answer.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// The printable form of what the sheet shows at the top of an invitation message, every line already worded.
/// </summary>
/// <remarks>
/// A line is <c>null</c> when it would carry nothing of its own.
/// The heading, the title and the time are always present, and the answer is always present too, because "not yet answered" is itself
/// something worth knowing about an invitation.
/// </remarks>
public sealed record InvitationLines(
    string Heading,
    string Title,
    string When,
    string? Location,
    string? Organiser,
    string? People,
    bool IsRecurring,
    bool IsCancelled,
    bool IsAnswerable,
    InvitationAnswer Answer,
    string? AssumedAnswer)
{
    /// <summary>
    /// Puts every line of an invitation into the German words this client uses for them.
    /// </summary>
    /// <param name="meeting">The invitation the message carries.</param>
    /// <param name="culture">The culture the time is written in.</param>
    /// <param name="known">What is known about the answer to this event.</param>
    public static InvitationLines Of(Invitation meeting, System.Globalization.CultureInfo culture, KnownAnswer known)
    {
        ArgumentNullException.ThrowIfNull(meeting);
        // Both arguments are checked up front because Of reads members from each of them straight
        // away.
        ArgumentNullException.ThrowIfNull(known);

        // IsCancelled depends only on the Cancel method. Location passes through unchanged,
        // because the reader has already turned a blank location into null.
        return new(
            Heading: InvitationLabels.Heading(meeting.Method),
            Title: InvitationLabels.TitleOf(meeting.Summary),
            When: EventTimeText.Full(meeting.Start, meeting.End, meeting.IsAllDay, culture),
            Location: meeting.Location,
            Organiser: meeting.Organiser is { } organiser ? InvitationLabels.Organiser(organiser.Name, organiser.Address) : null,
            People: PeopleLine(meeting.Attendees),
            IsRecurring: meeting.IsRecurring,
            IsCancelled: meeting.Method == InvitationMethod.Cancel,
            IsAnswerable: meeting.IsAnswerable,
            Answer: known.Marked,
            AssumedAnswer: InvitationLabels.AssumedAnswer(known));
    }

    /// <summary>
    /// Counts the recipients by the word each one gave, so an answer that still has to come is not swallowed by the
    /// others.
    /// </summary>
    private static string? PeopleLine(IReadOnlyList<InvitationParticipant> attendees)
    {
        // An event with no attendees gets no people line, rather than "0 Teilnehmer".
        if (attendees.Count == 0)
        {
            return null;
        }

        var counted = new List<string>();
        // This fixed order (accepted, tentative, declined, open) decides the order of the counts,
        // whatever order the attendees were listed in.
        foreach (var answer in new[] { InvitationAnswer.Accepted, InvitationAnswer.Tentative, InvitationAnswer.Declined, InvitationAnswer.NeedsAction })
        {
            // Each of the four passes counts over the whole attendee list.
            var number = attendees.Count(attendee => attendee.Answer == answer);
            // Answers with a count of zero are left out. Attendees whose answer is None or Unknown
            // are never counted here, but they still add to the total below.
            if (number == 0 || InvitationLabels.Answer(answer) is not { } word)
            {
                continue;
            }

            counted.Add($"{number} {word}");
        }

        // The total covers every attendee, including those left out of the counts above.
        var people = attendees.Count == 1 ? "1 Teilnehmer" : $"{attendees.Count} Teilnehmer";
        // Three attendees with two Accepted and one None give "3 Teilnehmer: 2 zugesagt". If no
        // attendee has a countable answer, only "3 Teilnehmer" is returned, with no colon.
        return counted.Count == 0 ? people : $"{people}: " + string.Join(", ", counted);
    }
}
