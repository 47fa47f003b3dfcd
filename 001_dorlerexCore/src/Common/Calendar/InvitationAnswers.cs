/*
 * Reads the answer words that Google and invitation files use into one InvitationAnswer value, and
 * writes that value back out in either provider's spelling. Read strips surrounding whitespace and
 * hyphens and ignores case, so both spellings of an open answer end up as NeedsAction. The
 * IsAwaitingAnswer overloads and IsAnswerable build on Read. ToGoogle and ToPartStat go the other
 * way and give null for None and Unknown, which have no written form.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// Converts an answer between the words the two providers use.
/// </summary>
/// <remarks>
/// Google calls an open answer <c>needsAction</c>; an invitation writes it <c>NEEDS-ACTION</c>. Either word is therefore
/// "awaiting an answer", so ask that question through <see cref="IsAwaitingAnswer(InvitationAnswer)"/> rather than comparing words.
/// </remarks>
public static class InvitationAnswers
{
    /// <summary>
    /// The word that keeps the buttons open.
    /// </summary>
    public const string AwaitingWord = "needsAction";

    /// <summary>
    /// Reads the answer a provider recorded for one attendee.
    /// </summary>
    /// <param name="word"><c>null</c> and empty words read as <see cref="InvitationAnswer.None"/>, unrecognised ones as <see cref="InvitationAnswer.Unknown"/>.</param>
    public static InvitationAnswer Read(string word)
    {
        // A word of only whitespace also counts as blank and reads as None, not Unknown. For
        // anything else, " Needs-Action " is trimmed to "Needs-Action", loses its hyphen to become
        // "NeedsAction", is lower-cased to "needsaction" and matches NeedsAction.
        if (string.IsNullOrWhiteSpace(word))
        {
            return InvitationAnswer.None;
        }

        // The provider word and the invitation word differ in their hyphens, so collapse both spellings first.
        return word.Trim().Replace("-", string.Empty).ToLowerInvariant() switch
        {
            "needsaction" => InvitationAnswer.NeedsAction,
            "accepted" => InvitationAnswer.Accepted,
            "declined" => InvitationAnswer.Declined,
            "tentative" => InvitationAnswer.Tentative,
            _ => InvitationAnswer.Unknown
        };
    }

    /// <summary>
    /// <c>true</c> when the answer still has to be given — the one case in which the buttons stay on offer.
    /// </summary>
    public static bool IsAwaitingAnswer(InvitationAnswer answer)
    {
        // Only NeedsAction counts here, so an attendee with no PARTSTAT at all (None) or an
        // unrecognised one (Unknown) does not keep the buttons open.
        return answer == InvitationAnswer.NeedsAction;
    }

    /// <summary>
    /// <c>true</c> when the recorded word still needs an answer.
    /// </summary>
    public static bool IsAwaitingAnswer(string word)
    {
        // Because the word goes through Read first, "NEEDS-ACTION", "needsAction" and "
        // needs-action " all give true, while null or blank give false.
        return IsAwaitingAnswer(Read(word));
    }

    /// <summary>
    /// <c>true</c> for the four answers a recipient can actually give, and <c>false</c> for none or an unrecognised one.
    /// </summary>
    public static bool IsAnswerable(InvitationAnswer answer)
    {
        // NeedsAction counts as answerable here, since it is one of the four values ToPartStat can
        // write into a reply.
        return answer != InvitationAnswer.None && answer != InvitationAnswer.Unknown;
    }

    /// <summary>
    /// Writes the answer as Google stores it.
    /// </summary>
    public static string? ToGoogle(InvitationAnswer answer)
    {
        // None and Unknown come back null, so a caller must check for null before storing the
        // word.
        return answer switch
        {
            InvitationAnswer.NeedsAction => AwaitingWord,
            InvitationAnswer.Accepted => "accepted",
            InvitationAnswer.Declined => "declined",
            InvitationAnswer.Tentative => "tentative",
            _ => null
        };
    }

    /// <summary>
    /// Writes the answer as <c>PARTSTAT</c> in a reply.
    /// </summary>
    public static string? ToPartStat(InvitationAnswer answer)
    {
        // Read accepts these spellings again, so ToPartStat followed by Read gives back the same
        // value for each of the four answers.
        return answer switch
        {
            InvitationAnswer.NeedsAction => "NEEDS-ACTION",
            InvitationAnswer.Accepted => "ACCEPTED",
            InvitationAnswer.Declined => "DECLINED",
            InvitationAnswer.Tentative => "TENTATIVE",
            _ => null
        };
    }
}
