/*
 * Holds one stored copy of a calendar event: its account, calendar, Google ids, recurrence, start
 * and own response.
 */
namespace dorlerex.Core.Common.Calendar;

public sealed record StoredCopy(int AccountId, int EventId, int CalendarId, string CalendarGoogleId, bool IsPrimaryCalendar, bool MayAnswer, string GoogleId,
    string? RecurringEventId, DateTimeOffset? RecurrenceId, DateTimeOffset Start, string OwnResponse);
