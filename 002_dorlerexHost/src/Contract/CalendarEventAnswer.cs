namespace dorlerex.Host.Contract;

/// <summary>
/// The answer to a question about one event: its <see cref="Detail"/>, or
/// <see cref="Gone"/> where the event is no longer known.
/// </summary>
[System.Text.Json.Serialization.JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(CalendarEventAnswer.Detail), "detail")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(CalendarEventAnswer.Gone),   "gone")]
public abstract record CalendarEventAnswer
{
    /// <summary>The event as a pane shows it.</summary>
    public sealed record Detail(
        int                          EventId,
        DateOnly                     Date,
        string                       Title,
        string                       DayLabel,
        string                       TimeRange,
        string                       Answer,
        string?                      OwnAnswer,
        bool                         Answerable,
        bool                         AwaitingAnswer,
        bool                         MayAnswer,
        string                       CalendarName,
        IReadOnlyList<EventInvitee>  Invitees,
        IReadOnlyList<EventPlaceLine> Places,
        string?                      MeetingUrl,
        bool                         HasNotes,
        EventMail?                   Mail) : CalendarEventAnswer;

    /// <summary>The event is no longer known.</summary>
    /// <param name="Message">What the pane shows rather than a missing record.</param>
    public sealed record Gone(string Message) : CalendarEventAnswer;
}
