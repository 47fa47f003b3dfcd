/*
 * Builds the German sentences that report moves: the success sentence, the "nothing moved"
 * sentence with its reasons, the note that mail sits in both accounts, and a failure sentence
 * chosen by exception type. Nothing turns each set shortfall flag into a clause through Clause,
 * which calls Named to word an unknown destination. Failure hands partial deletes and quoted
 * errors to PartialDeleteReport and FailureText.
 */
using dorlerex.Core.Common.Notifications;
using static dorlerex.Core.Features.Mail.Services.MailMoveShortfallFlags;

namespace dorlerex.Core.Features.Mail.Services;

public static class MailMoveWords {
    /// <summary>The sentence for one conversation or a count of messages, with the given participle.</summary>
    public static string Said(bool oneConversation, int moved, string participle) =>
        oneConversation ? "Konversation " + participle + "."
        : moved == 1 ? "Nachricht " + participle + "."
        : $"{moved} Nachrichten {participle}.";

    public static string Nothing(string nothingDone, MailFolderTarget destination,
        MailMoveShortfallFlags why) {
        var reasons = new List<string>();
        foreach (var reason in Enum.GetValues<MailMoveShortfallFlags>()) {
            // The zero member is skipped because HasFlag(0) is true for every value; clauses
            // follow the ascending order that Enum.GetValues returns.
            if (reason != 0 && why.HasFlag(reason)) {
                reasons.Add(Clause(reason, destination));
            }
        }

        // With no flags set this gives, for example, "Nichts archiviert."; with flags set the
        // clauses follow a colon and are joined by "; ".
        return reasons.Count == 0
            ? nothingDone + "."
            : nothingDone + ": " + string.Join("; ", reasons) + ".";
    }

    /// <summary>
    /// A count of 1 takes "liegt" and any other count takes "liegen".
    /// </summary>
    public static string InBothAccounts(string subject, int count) =>
        subject + " " + (count == 1 ? "liegt" : "liegen") + " jetzt in beiden Konten.";

    /// <summary>
    /// The sentence for a move or flag write that ended in an exception rather
    /// than a verdict.
    /// </summary>
    public static string Failure(string failed, Exception failure) => failure switch {
        MailUidValidityChangedException changed =>
            PartialDeleteReport.For(changed.Done),
        MailMessageMissingException =>
            "Diese Nachricht liegt nicht mehr auf dem Server. Bitte aktualisieren (F5).",
        TimeoutException =>
            FailureText.Quoting(failed, "der Server hat nicht geantwortet"),
        _ => FailureText.Quoting(failed, failure.Message)
    };

    /// <summary>
    /// Only NoDestination depends on the destination; any value without a case here throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static string Clause(MailMoveShortfallFlags reason,
        MailFolderTarget destination) => reason switch {
            NotInView => "die Nachricht liegt in keinem Ordner dieser Ansicht",
            Gone => "die Nachricht ist nicht mehr da",
            NoDestination => Named(destination) + " ist nicht bekannt",
            AlreadyThere => "die Nachricht liegt schon dort",
            DestinationAccountGone => "das Zielkonto ist nicht mehr da",
            NotAccepted => "das Zielkonto hat die Nachricht nicht angenommen",
            SourceKept => "das Quellkonto hat die Nachricht nicht hergegeben",
            _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null),
        };

    /// <summary>
    /// Role targets name that role's folder of the account; every other target is worded as "der
    /// Zielordner".
    /// </summary>
    private static string Named(MailFolderTarget destination) => destination switch {
        MailFolderTarget.Role { Value: MailFolderRole.Archive } => "das Archiv des Kontos",
        MailFolderTarget.Role { Value: MailFolderRole.Inbox } => "der Posteingang des Kontos",
        MailFolderTarget.Role { Value: MailFolderRole.Trash } => "der Papierkorb des Kontos",
        _ => "der Zielordner"
    };
}
