namespace dorlerex.Host.Contract;

// One timed event laid out as an absolute box on the day column.
// Left/Width are fractions of the column's width (ShowCalendarUseCase already
// spaces concurrent events adjacent within the gutter). Repetition is the
// human summary of the series ("Every day", "Weekly on Wednesday"), empty for
// one-offs. Answer is an owner's Graph response for the event: "accepted",
// "tentative", "declined", "notResponded" for an attendee, or "organizer".
// AwaitingAnswer flags an invitation the account has not answered yet.
// Fit is the layout override when the events letting alone would not fit.
public sealed record CalendarBlockView(
    int EventId,
    string Title,
    string TimeRange,
    double Top,
    double Height,
    double Left,
    double Width,
    string Colour,
    string? Location,
    string? MeetingUrl,
    string Repetition,
    bool IsPast,
    string Answer,
    CalendarBlockFit Fit,
    bool AwaitingAnswer,
    bool Tentative,
    bool Declined);
