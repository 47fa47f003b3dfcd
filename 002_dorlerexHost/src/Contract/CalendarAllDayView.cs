namespace dorlerex.Host.Contract;

/// <summary>
/// One all-day event, as the pane draws its strip: title, colour — and,
/// in invitation mode, whether it is awaiting an answer.
/// </summary>
/// <param name="EventId">The event's identity.</param>
/// <param name="Title">The event's title.</param>
/// <param name="Colour">The event's colour, hex RGB.</param>
/// <param name="Repetition">
/// Its repetition as words with the count (an empty string when it does
/// not repeat); the pane appends it to the title.
/// </param>
/// <param name="AwaitingAnswer">
/// Whether the event is an invitation addressed at the mailbox owner
/// with no answer yet: the pane prefixes it with the invitation mark,
/// its colour being then the invitation colour, not its own.
/// </param>
/// <param name="Declined">
/// Whether the owner declined the event, shown struck through and
/// bottommost.
/// </param>
public sealed record CalendarAllDayView(
    int EventId,
    string Title,
    string Colour,
    string Repetition,
    bool AwaitingAnswer,
    bool Declined
);
