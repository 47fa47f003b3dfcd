using System.Text.Json.Serialization;

namespace dorlerex.Host.Contract;

/// <summary>
/// The Invitation card — one row of the Invitations list.
///
/// <para>
/// <paramref name="Date"/> is the day the row is filed under.
/// </para>
/// </summary>
public sealed record InvitationRowView(
    int EventId,
    string Title,
    string When,
    DateOnly Date,
    string? Origin,
    string? Organiser,
    string Colour,
    string Repetition);

/// <summary>
/// What the preview sheet's invitation section shows.
/// </summary>
public sealed record InvitationLines(
    string Heading,
    string Title,
    string When,
    string? Location,
    string? Organiser,
    string? People,
    bool IsRecurring,
    bool IsCancelled,
    bool IsAnswerable,
    string Answer,
    string? AssumedAnswer);

/// <summary>
/// Where an Invitation's reply comes from. A polymorphic record, told apart by its <c>kind</c> name.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Message), "message")]
[JsonDerivedType(typeof(Event), "event")]
public abstract record InvitationOrigin
{
    /// <summary>A message's .ics part — the external invitation.</summary>
    public sealed record Message(int PlacementId) : InvitationOrigin;

    /// <summary>A meeting backed by a calendar event.</summary>
    public sealed record Event(int EventId) : InvitationOrigin;
}

/// <summary>
/// Pressing an Invitation's answer button.
/// </summary>
public sealed record InvitationPressed(string Answer);

/// <summary>
/// Tells that the Invitations list changed. <see cref="Toast"/> carries a message when a send
/// failed; empty otherwise.
/// </summary>
public sealed record InvitationsChanged(string Toast);
