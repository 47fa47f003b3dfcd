/*
 * Picks the timed events whose reminder time falls in the window after since, up to and including
 * now. Declined, cancelled and all-day events are left out, and the result is ordered by start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorlerex.Core.Common.Calendar;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Calendars.Services;

// Which events owe the reader a heads-up, kept apart from the clock and the
// notification library so that the rule can be tested on its own.
public static class ReminderRule
{
    // Ten minutes is the quiet default.
    public static readonly TimeSpan DefaultLead = TimeSpan.FromMinutes(10);

    public static IReadOnlyList<CalendarEventEntity> Due(IEnumerable<CalendarEventEntity> events, DateTimeOffset now, DateTimeOffset since, TimeSpan lead)
    {
        ArgumentNullException.ThrowIfNull(events);
        return events.Where(ev => IsDue(ev, now, since, lead)).OrderBy(ev => ev.Start).ToList();
    }

    public static DateTimeOffset NextMark(DateTimeOffset now) => now;

    // Accepted, tentatively accepted, or simply sitting there unanswered —
    // all three deserve the ping. A declined event, or one the organiser
    // cancelled, never does: reminding someone of a meeting they said no to
    // is the one mistake the feature must not make.
    private static bool IsDue(CalendarEventEntity ev, DateTimeOffset now, DateTimeOffset since, TimeSpan lead)
    {
        if (InvitationAnswers.Read(ev.OwnResponse) == InvitationAnswer.Declined) return false;
        if (EventStatusWords.IsCancelled(ev.Status)) return false;
        if (ev.IsAllDay) return false;

        var when = ev.Start - lead;
        if (ev.Start <= now) return false;
        // With a start of 10:00 and a 10-minute lead, the reminder time is 9:50. The event is due
        // when since is before 9:50, now is 9:50 or later, and the event has not started. Windows
        // that each begin where the last one ended catch it exactly once.
        return when <= now && when > since;
    }
}
