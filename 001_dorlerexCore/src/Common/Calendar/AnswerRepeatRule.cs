/*
 * Says whether an answer press would change nothing, checked against the shown answer or against
 * the target's stored answers.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>Whether pressing an answer adds nothing. True when the pressed answer is
/// already present.</summary>
public static class AnswerRepeatRule
{
    /// <summary>True when ’pressed’ is Accepted, Declined or Tentative and already
    /// holds: for one event the shown answer repeats it, for a target every covered
    /// event already stores it.</summary>
    /// <param name="pressed">The answer being pressed.</param>
    /// <param name="shown">The answer being displayed before the press.</param>
    /// <param name="target">The covered target, or ’null’ for one event.</param>
    /// <param name="stored">The stored answers by event; ignored when ’target’ is
    /// ’null’.</param>
    public static bool Holds(
        InvitationAnswer pressed,
        KnownAnswer shown,
        AnswerTarget? target,
        IReadOnlyDictionary<int, InvitationAnswer> stored)
    {
        // Both are checked up front, even though each branch reads only one of them.
        ArgumentNullException.ThrowIfNull(shown);
        ArgumentNullException.ThrowIfNull(stored);

        // Other answer values are never repeats.
        if (pressed is not (
            InvitationAnswer.Accepted or
            InvitationAnswer.Declined or
            InvitationAnswer.Tentative))
        {
            return false;
        }

        // A target with no events is never a repeat. Otherwise every id needs a stored entry equal
        // to pressed. For example, ids {4, 7} with 4 stored as Accepted and 7 missing give false
        // when Accepted is pressed.
        return target is null
            ? shown.Repeats(pressed)
            : target.EventIds.Count > 0 &&
              target.EventIds.All(eventId =>
                  stored.TryGetValue(eventId, out InvitationAnswer stillHeld) &&
                  stillHeld == pressed);
    }
}
