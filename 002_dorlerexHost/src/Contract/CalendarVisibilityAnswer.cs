namespace dorlerex.Host.Contract;

/// <summary>
/// The answer to <i>set_calendar_visible</i>: the calendar with its new state,
/// or <see cref="Gone"/> where no calendar has the id.
/// </summary>
[System.Text.Json.Serialization.JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(CalendarVisibilityAnswer.Written), "written")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(CalendarVisibilityAnswer.Gone),    "gone")]
public abstract record CalendarVisibilityAnswer
{
    /// <param name="Entry">The calendar as it now stands - the same
    /// name, colour, and (new) visibility a <c>list_calendars</c> row has.
    /// </param>
    public sealed record Written(CalendarListEntryView Entry) : CalendarVisibilityAnswer;

    /// <summary>No calendar row carries the id.</summary>
    public sealed record Gone : CalendarVisibilityAnswer;
}
