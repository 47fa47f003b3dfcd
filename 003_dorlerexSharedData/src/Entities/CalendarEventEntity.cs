/*
 * One event of a calendar as Google last delivered it, with the own answer and the attendees.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A calendar event row.</summary>
public class CalendarEventEntity
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public int CalendarId { get; set; }
    public CalendarEntity Calendar { get; set; } = null!;
    public string GoogleId { get; set; } = string.Empty;
    public string? ETag { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Location { get; set; }
    public string? Status { get; set; }
    public string? HtmlLink { get; set; }
    public string? ICalUid { get; set; }
    public string? RecurringEventId { get; set; }
    public DateTimeOffset Start { get; set; }
    public DateTimeOffset End { get; set; }
    public bool IsAllDay { get; set; }
    public bool IsRecurring { get; set; }

    /// <summary>The original start of an overridden instance; null for a series or single event.</summary>
    public DateTimeOffset? RecurrenceId { get; set; }
    public DateTimeOffset? SeriesStart { get; set; }
    public string? MeetingUrl { get; set; }
    public string? OrganiserEmail { get; set; }
    public string? OrganiserName { get; set; }
    public string? OwnResponse { get; set; }
    public DateTimeOffset? Updated { get; set; }

    public ICollection<CalendarAttendeeEntity> Attendees { get; set; } = new List<CalendarAttendeeEntity>();
}
