/*
 * Builds the system notification for an upcoming calendar event. The title is the event title plus
 * the time remaining, and the body is the time range plus any location. The tag is EventPrefix
 * followed by the event id, and the display duration is long.
 */
using System;
using System.Globalization;
using dorlerex.Core.Common.Notifications;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// What the operating system is told about a meeting about to start.
/// </summary>
public static class ReminderText
{
    /// <summary>How a notification tied to a calendar event names that event.</summary>
    public const string EventPrefix = "calendar:open:";

    public static SystemNotification For(CalendarEventEntity ev, DateTimeOffset now, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(ev);
        ArgumentNullException.ThrowIfNull(culture);

        // The id is formatted invariantly, so the tag reads the same under every culture.
        return new SystemNotification(InvitationLabels.TitleOf(ev.Summary) + " " + Within(ev.Start - now), Body(ev, culture), EventPrefix + ev.Id.ToString(CultureInfo.InvariantCulture), NotificationDuration.Long);
    }

    /// <summary>How long until the meeting starts, in words.</summary>
    private static string Within(TimeSpan remaining)
    {
        // Minutes round up: 90 seconds left gives 2 and "in 2 Minuten", and 30 seconds gives 1. A
        // start already passed gives 0 or less, hence "jetzt". These words do not follow the
        // culture.
        var minutes = (int)Math.Ceiling(remaining.TotalMinutes);

        return minutes switch
        {
            <= 0 => "jetzt",
            1 => "in 1 Minute",
            _ => $"in {minutes} Minuten"
        };
    }

    private static string Body(CalendarEventEntity ev, CultureInfo culture)
    {
        var times = EventTimeText.TimeRange(ev.Start, ev.End, culture);

        // The location is appended after a dash only when it holds non-blank text.
        return string.IsNullOrWhiteSpace(ev.Location) ? times : $"{times} - {ev.Location}";
    }
}
