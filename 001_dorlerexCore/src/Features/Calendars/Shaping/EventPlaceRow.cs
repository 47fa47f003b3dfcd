namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
///   One place of a meeting — its location or a reserved room or piece of equipment — with the answer it gave,
///   if any.
/// </summary>
/// <param name="Spoken">
///   What assistive technology reads when the row holds the focus. A screen reader does not read the styled text the
///   row is drawn with, so the answer is spelled out here.
/// </param>
public sealed record EventPlaceRow(string Text, InviteeAnswerKind? Answer, string Spoken);
