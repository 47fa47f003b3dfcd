/*
 * Holds every German string the invitation features show, and builds each one from an answer, a
 * method, an outcome or a count. Switches on InvitationAnswer mostly return null for answers that
 * have no wording, so callers can leave the line out. Confirmation and NotSent throw instead,
 * because they are only meant to be called with the values listed in them. NameOr and TitleOf
 * supply the fall-backs that InvitationLines and InvitationParticipant share, so a blank name or
 * title is replaced in the same way everywhere.
 */
using dorlerex.Core.Common.Notifications;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// The German words an invitation answer writes, in one place.
/// </summary>
public static class InvitationLabels
{
    /// <summary>
    /// What an event with neither summary nor subject is called wherever one has to be named.
    /// </summary>
    public const string NoTitle = "(kein Titel)";

    /// <summary>
    /// Said when the selected message is not an invitation at all, and so there is nothing to answer.
    /// </summary>
    public const string NotInvited = "Dieser Termin lässt sich hier nicht beantworten.";

    /// <summary>
    /// Said when the provider gave up waiting for the answer's message to go through.
    /// </summary>
    public const string TookTooLong = "Die Antwort kam nicht durch. Bitte prüfe die Verbindung und versuche es noch einmal.";

    /// <summary>
    /// Said when the invitation names nobody to send an answer to.
    /// </summary>
    public const string NoOrganiser = "Die Einladung nennt keinen Organisator, an den die Antwort gehen könnte.";

    /// <summary>
    /// Said when the provider finds no more events behind the invitation.
    /// </summary>
    public const string EventGone = "Der Termin ist nicht mehr im Kalender.";

    /// <summary>
    /// Said when the following events of a series could not be read and only this event was answered.
    /// </summary>
    public const string FollowingUnread = "Die folgenden Termine der Serie konnten nicht gelesen werden; nur dieser Termin wurde beantwortet.";

    /// <summary>
    /// The title an event is given wherever none could work one out; never blank, so a list always has something to show.
    /// </summary>
    public static string TitleOf(string? summary)
    {
        // A summary of only whitespace counts as missing. Any other summary is returned exactly as
        // given, without trimming.
        return string.IsNullOrWhiteSpace(summary) ? NoTitle : summary;
    }

    /// <summary>
    /// <paramref name="name"/> when it is set, otherwise <paramref name="address"/> — the one fall-back everywhere an
    /// attendee is spoken of, so the same person is never called two names on one screen.
    /// </summary>
    public static string? NameOr(string? name, string? address)
    {
        // A blank name falls through to the address, and a blank address becomes null rather than
        // an empty string. For example, ("  ", "a@b") gives "a@b" and ("", " ") gives null, so
        // callers can test for "nobody" with a single null check.
        return string.IsNullOrWhiteSpace(name) ? NullIfBlank(address) : name;
    }

    /// <summary>
    /// Names who sent the invitation. <c>null</c> when neither name nor address is there.
    /// </summary>
    public static string? Organiser(string? name, string? address)
    {
        var who = NameOr(name, address);
        // The prefix is added only when NameOr found someone, so an organiser with no usable name
        // or address produces no line at all rather than a bare "Eingeladen von".
        return who is null ? null : "Eingeladen von " + who;
    }

    /// <summary>
    /// Names one of the words an open invitation offers, in its chosen or its unchosen shape.
    /// </summary>
    /// <remarks>
    /// The word names what the button does until the answer has been chosen: it reads <c>Zusagen</c> before and
    /// <c>Zugesagt</c> after.
    /// </remarks>
    public static string Button(InvitationAnswer answer, bool chosen)
    {
        // NeedsAction, None and Unknown give an empty string rather than null. Only the three
        // answers a recipient can pick have button words.
        return answer switch
        {
            InvitationAnswer.Accepted => chosen ? "Zugesagt" : "Zusagen",
            InvitationAnswer.Tentative => chosen ? "Vorbehalten" : "Vorbehalt",
            InvitationAnswer.Declined => chosen ? "Abgesagt" : "Absagen",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Names what an invitation message is, for the heading above it.
    /// </summary>
    public static string Heading(InvitationMethod method)
    {
        // Publish and Unknown both fall back to the neutral "Termin".
        return method switch
        {
            InvitationMethod.Request => "Einladung",
            InvitationMethod.Cancel => "Absage",
            InvitationMethod.Reply => "Antwort auf eine Einladung",
            _ => "Termin",
        };
    }

    /// <summary>
    /// Writes a recipient's answer as one line.
    /// </summary>
    public static string? OwnAnswer(InvitationAnswer answer)
    {
        // This is the recipient's own status in sentence case. Unlike Button, NeedsAction has a
        // line here; None and Unknown give null.
        return answer switch
        {
            InvitationAnswer.NeedsAction => "Noch nicht beantwortet",
            InvitationAnswer.Accepted => "Zugesagt",
            InvitationAnswer.Declined => "Abgesagt",
            InvitationAnswer.Tentative => "Mit Vorbehalt zugesagt",
            _ => null,
        };
    }

    /// <summary>
    /// Gives a line to the answer the organiser's record already holds; <c>null</c> for any other source.
    /// </summary>
    public static string? AssumedAnswer(KnownAnswer known)
    {
        ArgumentNullException.ThrowIfNull(known);

        // Only an answer taken from the organiser's record is worded as assumed. Any other source
        // returns null, so InvitationLines leaves out its AssumedAnswer line.
        if (known.Source != AnswerSource.Organiser)
        {
            return null;
        }

        // A NeedsAction held by the organiser also returns null, since there is no answer to
        // report.
        return known.Answer switch
        {
            InvitationAnswer.Accepted => "Beim Organisator als Zusage geführt",
            InvitationAnswer.Tentative => "Beim Organisator als Zusage mit Vorbehalt geführt",
            InvitationAnswer.Declined => "Beim Organisator als Absage geführt",
            _ => null,
        };
    }

    /// <summary>
    /// The one-line note shown when an answer is given that the calendar already records.
    /// </summary>
    public static string? AlreadyGiven(InvitationAnswer answer)
    {
        // There is no note for NeedsAction, None or Unknown; these give null.
        return answer switch
        {
            InvitationAnswer.Accepted => "Bereits zugesagt, es wurde nichts gesendet.",
            InvitationAnswer.Tentative => "Bereits mit Vorbehalt zugesagt, es wurde nichts gesendet.",
            InvitationAnswer.Declined => "Bereits abgesagt, es wurde nichts gesendet.",
            _ => null,
        };
    }

    /// <summary>
    /// Names an answer once it has gone through, for the word the status message carries.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Raised for an answer a button never offers.</exception>
    public static string Confirmation(InvitationAnswer answer)
    {
        // This throws rather than returning null. Only Accepted, Tentative and Declined can come
        // from a button, so NeedsAction, None and Unknown reaching this point throw.
        return answer switch
        {
            InvitationAnswer.Accepted => "Termin zugesagt.",
            InvitationAnswer.Tentative => "Termin mit Vorbehalt zugesagt.",
            InvitationAnswer.Declined => "Termin abgesagt.",
            _ => throw new ArgumentOutOfRangeException(nameof(answer), answer, "Not an answer a button offers.")
        };
    }

    /// <summary>
    /// The count of following events of a series that were answered and that could not be, as one line of status.
    /// </summary>
    public static string FollowingAnswered(int answered, int failed)
    {
        // Negative counts are rejected before any wording is chosen; zero is allowed for both.
        ArgumentOutOfRangeException.ThrowIfNegative(answered);
        ArgumentOutOfRangeException.ThrowIfNegative(failed);

        // Zero gets its own sentence, one takes the singular "folgender Termin", and any larger
        // number takes the plural.
        var done = answered switch
        {
            0 => "Keine folgenden Termine beantwortet",
            1 => "1 folgender Termin beantwortet",
            _ => $"{answered} folgende Termine beantwortet"
        };
        // With no failures the clause is empty, so nothing about failures appears unless at least
        // one event failed.
        var notDone = failed switch
        {
            0 => string.Empty,
            1 => ", 1 konnte nicht beantwortet werden",
            _ => $", {failed} konnten nicht beantwortet werden"
        };

        // (3, 1) gives "3 folgende Termine beantwortet, 1 konnte nicht beantwortet werden." and
        // (0, 0) gives "Keine folgenden Termine beantwortet."
        return done + notDone + ".";
    }

    /// <summary>
    /// Names why an outcome that sent nothing did so.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Raised for any outcome other than the ones that sent nothing.</exception>
    public static string NotSent(AnswerOutcome outcome)
    {
        // Each outcome that sent nothing reuses the matching constant above, so the status text
        // and the constants cannot drift apart. Any other outcome throws.
        return outcome switch
        {
            AnswerOutcome.NotListed => NotInvited,
            AnswerOutcome.NoOrganiser => NoOrganiser,
            AnswerOutcome.EventGone => EventGone,
            _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "Not an outcome that sent nothing."),
        };
    }

    /// <summary>
    /// The composed sentence that says an answer could not be given.
    /// </summary>
    public static string Failure(string? detail)
    {
        // The fixed lead sentence and the detail, which may be null, are handed to
        // FailureText.Quoting, which decides how they are joined.
        return FailureText.Quoting("Die Antwort konnte nicht gesendet werden", detail);
    }

    /// <summary>
    /// The subject of the reply that records the answer.
    /// </summary>
    public static string? ReplySubject(InvitationAnswer answer, string title)
    {
        // None and Unknown give null. The title is appended exactly as given, and nothing here
        // replaces a blank title with NoTitle.
        return answer switch
        {
            InvitationAnswer.Accepted => "Zugesagt: " + title,
            InvitationAnswer.Declined => "Abgesagt: " + title,
            InvitationAnswer.Tentative => "Mit Vorbehalt: " + title,
            InvitationAnswer.NeedsAction => "Noch offen: " + title,
            _ => null,
        };
    }

    /// <summary>
    /// The body of the reply that records the answer.
    /// </summary>
    public static string? ReplyBody(InvitationAnswer answer, string title)
    {
        // The default arm covers NeedsAction, None and Unknown alike, so the body is never
        // actually null despite the nullable return type.
        return answer switch
        {
            InvitationAnswer.Accepted => "Ich nehme teil: " + title,
            InvitationAnswer.Declined => "Ich nehme nicht teil: " + title,
            InvitationAnswer.Tentative => "Ich nehme mit Vorbehalt teil: " + title,
            _ => "Meine Antwort steht noch aus: " + title,
        };
    }

    /// <summary>
    /// Writes one attendee's answer for the people line, in lower case.
    /// </summary>
    public static string? Answer(InvitationAnswer answer)
    {
        // These are lower case because they appear inside the PeopleLine count. None and Unknown
        // give null.
        return answer switch
        {
            InvitationAnswer.NeedsAction => "offen",
            InvitationAnswer.Accepted => "zugesagt",
            InvitationAnswer.Declined => "abgesagt",
            InvitationAnswer.Tentative => "mit Vorbehalt",
            _ => null,
        };
    }

    private static string? NullIfBlank(string? value)
    {
        // Turning blank into null is what keeps NameOr from ever returning a whitespace-only name.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
