namespace dorlerex.Core.Common.Calendar;

/// <summary>One thing the reader asked to be done with an invitation. Every request
/// carries the invitation it concerns, the answer the user last saw, where it came
/// from and the scope it writes.</summary>
/// <param name="Key">The invitation, by UID and original start.</param>
/// <param name="Answer">The answer the reader chose.</param>
/// <param name="Shown">The answer the control displayed when the reader touched it.</param>
/// <param name="Origin">Where the press came from.</param>
/// <param name="Scope">The write the reader chose, or ’null’ when nothing is
/// written.</param>
public sealed record AnswerRequest(
    MeetingKey Key,
    InvitationAnswer Answer,
    KnownAnswer Shown,
    AnswerOrigin Origin,
    AnswerScope? Scope);
