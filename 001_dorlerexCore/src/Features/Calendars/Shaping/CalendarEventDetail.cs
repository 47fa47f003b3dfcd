/*
 * Turns one stored calendar appointment into a display-ready record. The static Of method is the
 * only builder: it formats times and the day with one shared culture, reads the stored own answer,
 * and derives guest rows and place rows from the attendee list. The computed properties re-read
 * Answer on every access, so they always match the stored answer.
 */
using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Calendars.Shaping;
/// <summary>Eine fertige Zeile aus dem Ereignis: die Zahlen, Antworten und Tafeleinträge
/// zum Anzeigen.</summary>
/// <param name="EventId">Der Schlüssel des Termins.</param>
/// <param name="Date">Der lokale Tag des Termins.</param>
/// <param name="Title">Der Titel, wie er angezeigt wird.</param>
/// <param name="DayLabel">Der Tag in der kurzen Schreibweise.</param>
/// <param name="TimeRange">Die Zeit des Termins.</param>
/// <param name="Answer">Die eigene Antwort.</param>
/// <param name="MayAnswer">Ob geantwortet werden darf — hängt am Kalender, nicht am Termin.</param>
/// <param name="CalendarName">Der Name des Kalenders; fehlt er, erscheint <c>Kalender</c>.</param>
/// <param name="Invitees">Die geladenen Teilnehmer mit ihrem Platz.</param>
/// <param name="Places">Die Einträge der Platztafel.</param>
/// <param name="MeetingUrl">Der Link zur Videokonferenz, sofern der Termin einen trägt.</param>
/// <param name="HasNotes">Ob der Termin einen Hinweistext trägt.</param>
public sealed record CalendarEventDetail(
    int EventId,
    DateOnly Date,
    string Title,
    string DayLabel,
    string TimeRange,
    InvitationAnswer Answer,
    bool MayAnswer,
    string CalendarName,
    IReadOnlyList<EventInviteeRow> Invitees,
    IReadOnlyList<EventPlaceRow> Places,
    string MeetingUrl,
    bool HasNotes)
{
    /// <summary>Die eigene Antwort in der gelabelten Form.</summary>
    public string OwnAnswer => InvitationLabels.OwnAnswer(Answer);

    /// <summary>Ob auf den Termin geantwortet werden kann.</summary>
    public bool IsAnswerable => InvitationAnswers.IsAnswerable(Answer);

    /// <summary>Ob noch eine Antwort aussteht.</summary>
    public bool IsAwaitingAnswer => InvitationAnswers.IsAwaitingAnswer(Answer);

    /// <summary>Bereitet das gespeicherte Ereignis für die Anzeige auf.</summary>
    /// <param name="ev">Der gespeicherte Termin.</param>
    /// <param name="readerAddresses">Alle lokal eingetragenen Mailadressen — daran erkennt man die
    /// eigene Zeile auf der Gästeliste.</param>
    public static CalendarEventDetail Of(CalendarEventEntity ev, IReadOnlyCollection<string> readerAddresses)
    {
        // Both inputs are checked first. An empty address collection passes and is handed on as it
        // is.
        ArgumentNullException.ThrowIfNull(ev);
        ArgumentNullException.ThrowIfNull(readerAddresses);
        // One culture object feeds both the time range and the day label, so the two texts follow
        // the same formatting.
        System.Globalization.CultureInfo culture = CalendarDayShaping.Culture;
        string timeRange = EventTimeText.TimeRange(ev.Start, ev.End, culture);
        string dayLabel = EventTimeText.DayLabel(ev.Start, culture);
        // Notes count only when the raw description is non-blank and is still non-blank after
        // FromHtml turns it into plain text. The first test short-circuits, so FromHtml never
        // receives a null or blank description.
        bool hasNotes = !string.IsNullOrWhiteSpace(ev.Description)
            && !string.IsNullOrWhiteSpace(PlainTextBody.FromHtml(ev.Description));
        // Calendar may be null. In that case MayAnswer receives null, the name falls back to
        // "Kalender", and the calendar is treated as not primary. Date takes the day of Start in
        // the machine's local time zone.
        return new CalendarEventDetail(
            ev.Id,
            LocalDayRule.DayOf(ev.Start, TimeZoneInfo.Local),
            InvitationLabels.TitleOf(ev.Summary),
            dayLabel,
            timeRange,
            InvitationAnswers.Read(ev.OwnResponse),
            CalendarAccess.MayAnswer(ev.Calendar?.AccessRole),
            ev.Calendar?.Summary ?? "Kalender",
            EventInviteeRule.Invitees(
                ev.Attendees, ev.OrganiserEmail, ev.OrganiserName, readerAddresses, ev.Calendar?.IsPrimary ?? false),
            EventInviteeRule.Places(ev.Attendees, ev.Location),
            ev.MeetingUrl,
            hasNotes);
    }
}
