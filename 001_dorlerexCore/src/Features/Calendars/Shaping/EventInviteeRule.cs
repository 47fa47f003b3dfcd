/*
 * Turns a meeting's stored attendees into display rows. Invitees drops resources, puts the
 * organiser first and gives every other person a row marked for reader, organiser and optional. If
 * no attendee matches the organiser, it builds the organiser row from the event's own organiser
 * fields. Places pairs the event's location with the answer of a reserved room of the same name,
 * then lists the other rooms. Every row goes through Row or PlaceRow, which join the non-null
 * parts into the spoken text, and through KindOf, which maps the stored answer to its display
 * kind.
 */
using dorlerex.Core.Common.Calendar;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
///   Shapes the invitee data of a meeting for display: which participants are actual attendees (rooms and reserved
///   equipment filtered out), in what order, and how each one's answer reads.
/// </summary>
/// <remarks>
///   <para>
///   An answer that is still wanted reads as open; the marks shown alongside every row are the only other
///   interpretation this layer adds.
///   </para>
///   <para>
///   When the list would hold nobody but the signed-in account, it is left empty.
///   </para>
/// </remarks>
public static class EventInviteeRule
{
    private const string ReaderMark = "(ich)";
    private const string OrganiserMark = "Organisator";
    private const string OptionalMark = "optional";
    /// <summary>
    /// Used both inside the marks and between the spoken parts, so the marks read as further
    /// comma-separated items of the spoken text.
    /// </summary>
    private const string Separator = ", ";

    /// <summary>
    /// The people a meeting involves, in invitation order — the organiser always first (even when the organiser is
    /// not among the attendees), then the other participants. Rooms and reserved equipment are not
    /// participants and are left out; the event's place is shown separately.
    /// </summary>
    /// <param name="organiserName">The organiser's display name, used only when the organiser is not also among the
    /// attendees and therefore carries no name of their own.</param>
    public static IReadOnlyList<EventInviteeRow> Invitees(
        IEnumerable<CalendarAttendeeEntity> attendees,
        string organiserEmail,
        string? organiserName,
        IReadOnlyCollection<string> readerAddresses,
        bool isPrimaryCalendar)
    {
        ArgumentNullException.ThrowIfNull(attendees);
        ArgumentNullException.ThrowIfNull(readerAddresses);

        // Resources are dropped before the organiser search, so a room can never be picked as
        // organiser, even when it carries the flag or the organiser's address.
        List<CalendarAttendeeEntity> participants = attendees
            .Where(attendee => attendee.IsResource is false)
            .ToList();
        // The first match wins: either the IsOrganiser flag or an address equal to organiserEmail
        // after Normalised. A blank organiserEmail leaves only the flag.
        CalendarAttendeeEntity? organiser = participants.FirstOrDefault(
            attendee => IsOrganiser(attendee, organiserEmail));

        List<(EventInviteeRow Row, bool IsReader)> rows = [];
        if (organiser is not null)
        {
            rows.Add(PersonRow(organiser, true, readerAddresses, isPrimaryCalendar));
        }
        else
        {
            // When NameOr yields null for the event's organiser fields, the list gets no organiser
            // row at all.
            string? label = InvitationLabels.NameOr(organiserName, organiserEmail);
            if (label is not null)
            {
                bool isReader = GoogleAttendeeResolver.IsReader(organiserEmail, false, readerAddresses, isPrimaryCalendar);
                string? address = string.IsNullOrWhiteSpace(organiserEmail)
                    ? null
                    : organiserEmail.Trim();

                // An organiser outside the attendee list has no recorded reply.
                // InvitationAnswer.None maps through KindOf to InviteeAnswerKind.None, not Open.
                EventInviteeRow row = Row(label, address, InvitationAnswer.None, Marks(isReader, true, false));
                rows.Add((row, isReader));
            }
        }

        // The reference check skips only the one attendee chosen as organiser, so another attendee
        // with the same address still gets its own row.
        foreach (CalendarAttendeeEntity attendee in participants.Where(attendee => ReferenceEquals(attendee, organiser) is false))
        {
            rows.Add(PersonRow(attendee, false, readerAddresses, isPrimaryCalendar));
        }

        // When every row is the signed-in account, for example a meeting whose only person is the
        // reader as organiser, the result is empty. A list with no rows at all also ends up empty
        // here.
        if (rows.Exists(entry => entry.IsReader is false) is false)
        {
            return [];
        }

        return [.. rows.Select(entry => entry.Row)];
    }

    /// <summary>
    /// The places of a meeting: the event's location first, with the answer of a reserved room of the same name
    /// if there is one, then every other reserved room or piece of equipment with the answer it gave.
    /// </summary>
    public static IReadOnlyList<EventPlaceRow> Places(IEnumerable<CalendarAttendeeEntity> attendees, string? location)
    {
        ArgumentNullException.ThrowIfNull(attendees);

        List<(string Name, InvitationAnswer Answer)> rooms = attendees
            .Where(attendee => attendee.IsResource)
            .Select(room => (
                Name: InvitationLabels.NameOr(room.DisplayName, room.Email) ?? room.Email,
                Answer: InvitationAnswers.Read(room.Response)))
            .ToList();

        List<EventPlaceRow> places = [];
        bool hasLocation = string.IsNullOrWhiteSpace(location) is false;
        if (hasLocation)
        {
            // Only the first room whose name matches lends its answer to the location row; with no
            // match, that row carries no answer.
            int ownIndex = rooms.FindIndex(room => SamePlace(room.Name, location!));
            places.Add(PlaceRow(location!, ownIndex >= 0 ? rooms[ownIndex].Answer : null));
        }

        // Rooms matching the location are all left out, duplicates included, because the location
        // row stands for them. For example, location "Room A" with rooms " room a" and "Beamer"
        // gives "Room A" with the first room's answer, then "Beamer".
        places.AddRange(rooms
            .Where(room => hasLocation is false || SamePlace(room.Name, location!) is false)
            .Select(room => PlaceRow(room.Name, room.Answer)));

        return places;
    }

    private static bool IsOrganiser(CalendarAttendeeEntity attendee, string organiserEmail) =>
        attendee.IsOrganiser
        || (string.IsNullOrWhiteSpace(organiserEmail) is false
            && InvitationParticipant.Normalised(attendee.Email) == InvitationParticipant.Normalised(organiserEmail));

    /// <returns>
    /// The row to show, with whether it is the signed-in account.
    ///
    /// A person without a name is shown by their address alone.
    /// </returns>
    private static (EventInviteeRow Row, bool IsReader) PersonRow(
        CalendarAttendeeEntity attendee,
        bool isOrganiser,
        IReadOnlyCollection<string> readerAddresses,
        bool isPrimaryCalendar)
    {
        bool isReader = GoogleAttendeeResolver.IsReader(
            attendee.Email, attendee.IsSelf, readerAddresses, isPrimaryCalendar);
        // A person without a display name is shown by address, and Row then keeps the address out
        // of the spoken text so it is not read twice.
        string name = InvitationLabels.NameOr(attendee.DisplayName, attendee.Email) ?? attendee.Email;
        string? marks = Marks(isReader, isOrganiser, attendee.IsOptional);

        return (
            Row(name, attendee.Email, InvitationAnswers.Read(attendee.Response), marks),
            isReader);
    }

    private static EventInviteeRow Row(string name, string? address, InvitationAnswer answer, string? marks)
    {
        // The address is hidden from the spoken text only when it equals the name, ignoring case.
        string? shownAddress = string.Equals(name, address, StringComparison.OrdinalIgnoreCase) ? null : address;
        string[] parts = [name, shownAddress, InvitationLabels.Answer(answer), marks!];

        return new EventInviteeRow(
            name,
            address,
            KindOf(answer),
            marks!,
            string.Join(Separator, parts.Where(part => part is not null)));
    }

    private static EventPlaceRow PlaceRow(string text, InvitationAnswer? answer)
    {
        // A place with no known answer speaks only its text; otherwise the answer label follows
        // after the separator.
        string? answerText = answer is { } known ? InvitationLabels.Answer(known) : null;
        string spoken = answerText is null ? text : $"{text}{Separator}{answerText}";

        return new EventPlaceRow(text, answer is { } known2 ? KindOf(known2) : null, spoken);
    }

    /// <remarks>
    /// The small marks after a person's name: the signed-in account, the organiser and an optional invitee.
    /// </remarks>
    private static string? Marks(bool isReader, bool isOrganiser, bool isOptional)
    {
        // The marks keep a fixed order: reader, organiser, optional. For example, an optional
        // reader gets "(ich), optional"; with no flag set the result is null, not an empty string.
        List<string> marks = new[]
        {
            isReader ? ReaderMark : null,
            isOrganiser ? OrganiserMark : null,
            isOptional ? OptionalMark : null,
        }.Where(mark => mark is not null).ToList()!;

        return marks.Count is 0 ? null : string.Join(Separator, marks);
    }

    /// <summary>
    /// NeedsAction is the only answer read as Open; every value not listed maps to
    /// InviteeAnswerKind.None.
    /// </summary>
    private static InviteeAnswerKind KindOf(InvitationAnswer answer) => answer switch
    {
        InvitationAnswer.Accepted => InviteeAnswerKind.Accepted,
        InvitationAnswer.Declined => InviteeAnswerKind.Declined,
        InvitationAnswer.Tentative => InviteeAnswerKind.Tentative,
        InvitationAnswer.NeedsAction => InviteeAnswerKind.Open,
        _ => InviteeAnswerKind.None,
    };

    /// <summary>
    /// Trimming and ignoring case make "  Room A" and "room a" the same place.
    /// </summary>
    private static bool SamePlace(string roomName, string location) =>
        string.Equals(roomName.Trim(), location.Trim(), StringComparison.OrdinalIgnoreCase);
}
