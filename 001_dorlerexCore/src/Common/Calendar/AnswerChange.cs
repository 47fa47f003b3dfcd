/*
 * Holds one answer change for an invitation: its request number, phase, scope flag, answer,
 * per-event answers and optional toast. Covers decides whether the change touches the meeting now
 * being shown.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>One change to an invitation’s answer for the reader to land.</summary>
/// <param name="Request">The request this change belongs to.</param>
/// <param name="Phase">Where this change stands.</param>
/// <param name="Key">The invitation this answer concerns, or ’null’.</param>
/// <param name="IsReaders">Whether the change is readers-scoped; only such a change
/// can cover a shown meeting.</param>
/// <param name="Answer">The answer this change carries.</param>
/// <param name="Events">The events this change concerns, each with its answer.</param>
/// <param name="Toast">The toast text to show, or ’null’.</param>
public sealed record AnswerChange(
    long Request,
    AnswerPhase Phase,
    MeetingKey? Key,
    bool IsReaders,
    InvitationAnswer Answer,
    IReadOnlyDictionary<int, InvitationAnswer> Events,
    string? Toast = null)
{
    /// <summary>Whether this change covers a shown meeting: only a readers change
    /// whose key covers it does.</summary>
    public bool Covers(MeetingKey shown)
    {
        // Both conditions must hold, so a change that is not readers-scoped never covers. A null
        // Key makes the comparison null, and == true turns that into false.
        return IsReaders && Key?.Covers(shown) == true;
    }
}
