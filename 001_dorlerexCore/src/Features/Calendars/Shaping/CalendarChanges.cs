/*
 * Subscribes in its constructor to five sources and sends each one into Say. Say logs the cause at
 * debug level and raises the single argument-less Changed event, so listeners learn that something
 * changed but not what. Nothing here detaches the handlers, so they stay attached for as long as
 * the sources raise events.
 */
using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Common.Settings;
using dorlerex.Core.Features.Calendars.Services;

using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
/// Joins every change the calendar pages must redraw for into one tick, so that a page listens once.
/// </summary>
/// <remarks>
/// The sources are a finished calendar sync, a calendar being shown or hidden, the weekend setting being written, the day
/// rolling over, and an invitation answer being applied, confirmed or rolled back.
/// </remarks>
public sealed class CalendarChanges
{
    private readonly ILogger<CalendarChanges> m_logger;

    /// <summary>
    /// Raised whenever one of the watched changes happens.
    /// </summary>
    public event Action? Changed;

    public CalendarChanges(
        GoogleCalendarService calendars,
        CalendarVisibilityStore visibility,
        ISettingsStore settings,
        CalendarDayWatch day,
        InvitationAnswerFlow answers,
        ILogger<CalendarChanges> logger)
    {
        m_logger = logger;

        calendars.Synced += () => Say("a calendar sync ended");
        visibility.Changed += _ => Say("a calendar was shown or hidden");
        settings.Changed += OnSettingChanged;
        day.DayChanged += (_, _) => Say("the day changed");
        answers.Changed += OnAnswerChanged;
    }

    private void OnSettingChanged(string key)
    {
        // The settings store fires for every key written, and only the weekend key matters here.
        // Writes to other keys are dropped without raising Changed.
        if (key is not "calendar.week.weekend")
            return;

        Say($"the weekend setting was written");
    }

    private void OnAnswerChanged(AnswerChange change)
    {
        // An unknown phase throws inside the handler instead of being passed over. The exception
        // then reaches whatever raised answers.Changed, and Changed is not raised.
        var verb = change.Phase switch
        {
            AnswerPhase.Applied => "an answer was applied",
            AnswerPhase.Confirmed => "an answer was confirmed",
            AnswerPhase.RolledBack => "an answer was rolled back",
            _ => throw new ArgumentOutOfRangeException(
                nameof(change), change.Phase, "Not a step an answer can take."),
        };

        Say(verb);
    }

    private void Say(string cause)
    {
        m_logger.LogDebug("The calendar changed: {Cause}", cause);
        // The call is null-conditional, so a change with no listener attached is only logged.
        Changed?.Invoke();
    }
}
