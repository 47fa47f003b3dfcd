/*
 * Converts calendar shaping output and event details into the contract views the interface paints.
 * A week is built from its days and its grid, and a day from its all-day items and timed blocks.
 * An event detail adds invitees, places and a mail target whose arguments become command values.
 * Enum values cross as wire names through WireNames.Of. Two fixed German messages cover a vanished
 * event and an event with nobody invited.
 */
using dorlerex.Core.Features.Calendars.Services;
using dorlerex.Core.Features.Calendars.Shaping;
using dorlerex.Host.Contract;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Host.Mapping;

/// <summary>Turns calendar machinery into the shapes the seam carries.</summary>
public static class CalendarMapper
{
    /// <summary>A visible week, as the shell paints it.</summary>
    public static CalendarWeekView ToWeek(CalendarWeekShape week) =>
        new(week.Number, week.Range, week.Weekend,
            week.Days.Select(ToDay).ToList(),
            ToGrid(week.Grid));

    /// <summary>The opener to the single-day mode, as the shell paints it.</summary>
    public static CalendarDayAnswer ToDayAnswer(CalendarDayShape shape)
    {
        // A single day uses the same ToDay and ToGrid as a week, so a day opened alone is painted
        // like its column in the week.
        return new CalendarDayAnswer(ToDay(shape.Day), ToGrid(shape.Grid));
    }

    /// <summary>A grid's open top and bands, as the shell paints them.</summary>
    public static CalendarGridView ToGrid(CalendarGrid grid) =>
        new(grid.OpenTop, grid.Bands);

    /// <summary>One day's column, as the shell paints it.</summary>
    public static CalendarDayView ToDay(CalendarDay day) =>
        new(day.Date, day.IsToday, day.Weekday, day.DayNumber,
            day.AllDay.Select(ToAllDay).ToList(),
            day.Blocks.Select(ToBlock).ToList());

    /// <summary>An event opened a second time.</summary>
    public static CalendarEventAnswer.Detail ToDetail(CalendarEventDetail detail, EventMailTarget target)
    {
        // Invitees are copied into a concrete list, so the detail holds finished values rather
        // than a deferred query.
        List<EventInvitee> all = [];
        all.AddRange(detail.Invitees.Select(ToInvitee));

        // The answer crosses as a wire name, while OwnAnswer, IsAnswerable and MayAnswer pass
        // unchanged for the client to decide on.
        return new CalendarEventAnswer.Detail(
            detail.EventId, detail.Date, detail.Title,
            detail.DayLabel, detail.TimeRange, WireNames.Of(detail.Answer), detail.OwnAnswer, detail.IsAnswerable,
            detail.IsAwaitingAnswer, detail.MayAnswer, detail.CalendarName,
            all,
            detail.Places.Select(ToPlace).ToList(), detail.MeetingUrl, detail.HasNotes, ToMail(target));
    }

    /// <summary>An event that has gone between the list and the open.</summary>
    public static CalendarEventAnswer.Gone EventGone() =>
        new("Der Termin ist nicht mehr da.");

    /// <summary>One calendar's place in the mode's own list.</summary>
    public static CalendarListEntryView ToEntry(CalendarListEntry entry) =>
        new(entry.Id, entry.Name, entry.Colour, entry.Visible);

    /// <summary>One row of a day's invitation list.</summary>
    public static InvitationRowView ToInvitation(CalendarInvitationRow row) =>
        new(row.EventId, row.Title, row.When, row.Date, row.Origin, row.Organiser, row.Colour, WireNames.Of(row.Repetition));

    private static EventInvitee ToInvitee(EventInviteeRow row) =>
        new(row.Name, row.Address, WireNames.Of(row.Answer), row.Marks, row.Spoken);

    /// <summary>
    /// A place with no answer keeps null instead of being given a wire name.
    /// </summary>
    private static EventPlaceLine ToPlace(EventPlaceRow line) =>
        new(line.Text, line.Answer is { } answer ? WireNames.Of(answer) : null , line.Spoken);

    /// <summary>
    /// Top, Height, LeftFraction and WidthFraction pass unchanged; the layout is already worked out
    /// by the shaping code, and this only copies it.
    /// </summary>
    private static CalendarBlockView ToBlock(CalendarBlock block) =>
        new(block.EventId, block.Title, block.TimeRange, block.Top, block.Height, block.LeftFraction, block.WidthFraction,
            block.Colour, block.Location, block.MeetingUrl, WireNames.Of(block.Repetition), block.IsPast,
            WireNames.Of(block.Answer), ToFit(block.Fit), block.IsAwaitingAnswer, block.IsTentative, block.IsDeclined);

    private static CalendarBlockFit ToFit(EventBlockFit fit) =>
        new(fit.StacksTime, fit.TitleLines, fit.ShowsPlace);

    private static CalendarAllDayView ToAllDay(CalendarAllDayItem item) =>
        new(item.EventId, item.Title, item.Colour, WireNames.Of(item.Repetition), item.IsAwaitingAnswer, item.IsDeclined);

    private static EventMail ToMail(EventMailTarget target)
    {
        // Exactly one of the two parts is set: either a message and no arguments, or arguments and
        // a null message.
        if (target.IsNobodyOn)
        {
            return new EventMail(null, "Zu diesem Termin ist niemand eingeladen.");
        }

        // Grouped, because a name may come more than once and each value is kept.
        var arguments = target.MailArguments()
            .GroupBy(pair => pair.Key, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                IReadOnlyList<Contract.CommandValue> (group) =>
                {
                    // Every value becomes a text command value. For example, pairs ("to","a") and
                    // ("to","b") give "to" mapped to [a, b] in their original order. Because the
                    // comparer is ordinal, keys that differ only in case stay separate.
                    List<Contract.CommandValue> all = [];
                    all.AddRange(group.Select(pair => new Contract.CommandValue.OfText(pair.Value)));

                    return all;
                },
                StringComparer.Ordinal);
        return new EventMail(arguments, null);
    }
}
