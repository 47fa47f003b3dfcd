/*
 * Builds the ordered list of mailbox strings that a repeated meeting invitation goes to. The
 * organiser is considered first, then each attendee in listed order. Anyone
 * GoogleAttendeeResolver.IsReader treats as the reader is skipped, and so is every resource.
 * Consider normalises each address and drops blanks and repeats against one shared
 * case-insensitive set, then formats the survivor through MimeKit.
 */
using dorlerex.Core.Common.Calendar;
using dorlerex.Shared.Data.Entities;
using MimeKit;

namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>
/// Who repeats an invitation about a meeting is sent to — the
/// organiser and the people in it, other than the reader.
/// </summary>
public static class EventRecipientsRule
{
    /// <summary>
    /// Who to send the repeat to, in the order their invitations are
    /// posted: the organiser first, then each person in the meeting in
    /// the order they were listed — each address once.
    /// </summary>
    public static IReadOnlyList<string> To(
        IEnumerable<CalendarAttendeeEntity> attendees,
        string organiserEmail,
        string organiserName,
        IReadOnlyCollection<string> readerAddresses,
        bool isPrimaryCalendar)
    {
        // Null attendees or reader addresses throw before anything is collected.
        ArgumentNullException.ThrowIfNull(attendees);
        ArgumentNullException.ThrowIfNull(readerAddresses);

        // Each address asked once — among the addresses the people
        // and the organiser are reached at — so someone listed twice
        // is not asked twice.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var recipients = new List<string>();

        // The organiser has no self flag to pass, so false is given and only the addresses and the
        // calendar kind decide whether the organiser is the reader.
        if (!GoogleAttendeeResolver.IsReader(organiserEmail, false, readerAddresses, isPrimaryCalendar))
        {
            Consider(organiserEmail, organiserName, taken, recipients);
        }

        foreach (var attendee in attendees)
        {
            if (GoogleAttendeeResolver.IsReader(attendee.Email, attendee.IsSelf, readerAddresses, isPrimaryCalendar))
            {
                continue;
            }

            // A room or a piece of equipment is booked, not invited —
            // asking it again would send a message to no one who will
            // ever read it.
            if (attendee.IsResource)
            {
                continue;
            }

            // An attendee with the organiser's address is dropped inside Consider, because the
            // organiser went in first and keeps the organiser's name.
            Consider(attendee.Email, attendee.DisplayName, taken, recipients);
        }

        return recipients;
    }

    private static void Consider(string email, string name, HashSet<string> taken, List<string> recipients)
    {
        // Trimming and lowercasing let a padded upper-case address and its plain lower-case form
        // share one key; a null address becomes empty.
        var key = Normalise(email);

        // Each address counted once — someone can appear twice,
        // under a name and under an abbreviation of it, and one
        // invitation is enough to reach them.
        if (key.Length == 0 || !taken.Add(key))
        {
            return;
        }

        // A blank name gives a bare address; the address written out is the normalised key, not
        // the original text.
        recipients.Add(new MailboxAddress(string.IsNullOrWhiteSpace(name) ? null : name.Trim(), key).ToString());
    }

    private static string Normalise(string? email) => email?.Trim().ToLowerInvariant() ?? string.Empty;
}
