/*
 * Picks the sending account for new mail, resumed drafts and command arguments.
 */
using dorlerex.Core.Common.Commands;

namespace dorlerex.Core.Features.Mail.Services;

/// Von welchem Konto eine Nachricht gesendet wird
public static class SendingAccountRule
{
    /// <summary>
    /// A standing id above 0 wins; 0 or less falls back to namedByTheWayIn, so (0, 3) gives 3.
    /// </summary>
    public static int? ForNewMail(int standing, int? namedByTheWayIn)
        => standing > 0 ? standing : namedByTheWayIn;

    /// Ein Entwurf wird von dem Konto gesendet, auf dem er liegt
    public static int ForResumedDraft(int standing, int livesIn) => livesIn;

    public static int? NamedByCommand(CommandArguments arguments, IEnumerable<int> offered)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        var written = WrittenAccountId.Read(arguments.Text("sender"));

        // An id read from the sender argument counts only if offered contains it; otherwise the
        // result is null.
        if (written is { } id && offered.Contains(id))
            return id;

        return null;
    }
}
