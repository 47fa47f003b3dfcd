namespace dorlerex.Host.Contract;

/// <summary>One row of the attendee table, already spoken so speech has nothing to parse.</summary>
/// <param name="Name">The invitee's name.</param>
/// <param name="Address">The invitee's email address.</param>
/// <param name="Answer">Attendance status.</param>
/// <param name="Marks">Mark names.</param>
/// <param name="Spoken">The row as one spoken string.</param>
public sealed record EventInvitee(string Name, string? Address, string Answer, string? Marks, string Spoken);
