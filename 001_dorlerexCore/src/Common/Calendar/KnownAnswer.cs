/*
 * Decides which answer to show for an invitation and records who stands behind it. Resolve ranks
 * the stored answer, the last recorded answer and the organiser's PartStat. Marked and Repeats
 * then trust only answers sourced from the reader, so an organiser-stamped answer is shown but
 * never counts as given.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// An answer and where it came from.
///
/// An answer read out of an invitation is what the organiser stamped into it, quoted as
/// <see cref="AnswerSource.Organiser"/>. Only an answer the person reading themselves knows about - as given,
/// or as stored for them - is quoted as <see cref="AnswerSource.Reader"/>.
/// </summary>
public sealed record KnownAnswer(InvitationAnswer Answer, AnswerSource Source)
{
    /// <summary>The answer the person reading themselves knows about, or none.</summary>
    public InvitationAnswer Marked => Source == AnswerSource.Reader ? Answer : InvitationAnswer.None;

    /// <summary>An answer the person reading themselves has given.</summary>
    public static KnownAnswer Given(InvitationAnswer answer) => new(answer, AnswerSource.Reader);

    /// <summary>Which answer is to be shown, from the one stored, the one last recorded and the one stamped in.</summary>
    public static KnownAnswer Resolve(InvitationAnswer stored, InvitationAnswer recorded, InvitationAnswer partStat)
    {
        // A stored answer other than None or NeedsAction wins outright, even over a recorded one.
        // For example, stored Accepted with recorded Declined yields Given(Accepted).
        if (stored is not (InvitationAnswer.None or InvitationAnswer.NeedsAction))
        {
            return Given(stored);
        }

        if (recorded is not InvitationAnswer.None)
        {
            return Given(recorded);
        }

        // A stored NeedsAction is reached only when nothing was recorded. It still counts as the
        // reader's own, so it outranks the organiser's PartStat.
        if (stored is InvitationAnswer.NeedsAction)
        {
            return new KnownAnswer(stored, AnswerSource.Reader);
        }

        // The organiser's stamp is the last resort. Marked returns None for it, and Repeats stays
        // false.
        if (partStat is not InvitationAnswer.None)
        {
            return new KnownAnswer(partStat, AnswerSource.Organiser);
        }

        return Nothing;
    }

    /// <summary>Whether <paramref name="pressed"/> is the answer the person reading has already given.</summary>
    public bool Repeats(InvitationAnswer pressed) => Source == AnswerSource.Reader && Answer == pressed;

    /// <summary>Nothing is answered yet.</summary>
    public static KnownAnswer Nothing { get; } = new(InvitationAnswer.None, AnswerSource.None);
}
