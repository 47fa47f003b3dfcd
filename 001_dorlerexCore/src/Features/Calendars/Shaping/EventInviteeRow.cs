using dorlerex.Core.Common.Calendar;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
///   One invitee row the calendar view shows under a meeting.
/// </summary>
/// <param name="Spoken">
///   What assistive technology reads when the row holds the focus. It names the invitee, adds the address when a
///   name was shown, states the answer in words and speaks the small marks out — a screen reader does not read the
///   styled text the row is drawn with, so this string has to stand on its own.
/// </param>
public sealed record EventInviteeRow(string Name, string Address, InviteeAnswerKind Answer, string Marks, string Spoken);
