using System;
using System.Text.Json.Serialization;

namespace dorlerex.Host.Contract;

/// <summary>
/// What the host says where a destination leads to.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Nothing), "nothing")]
[JsonDerivedType(typeof(List), "list")]
[JsonDerivedType(typeof(Gone), "gone")]
[JsonDerivedType(typeof(Event), "event")]
public abstract record RouteAnswer
{
    /// <summary>Points at nothing — the text is plain text.</summary>
    public sealed record Nothing : RouteAnswer;

    /// <summary>The destination is a list.</summary>
    public sealed record List(
        ListSource Source,
        int? PlacementId,
        int? ThreadId) : RouteAnswer;

    /// <summary>The thing the text pointed at is gone; the sentence says what.</summary>
    public sealed record Gone(string Sentence) : RouteAnswer;

    /// <summary>An event on a day.</summary>
    public sealed record Event(int EventId, DateOnly Date) : RouteAnswer;
}
