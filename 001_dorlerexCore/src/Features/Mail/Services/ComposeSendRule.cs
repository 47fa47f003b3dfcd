/*
 * Decides whether a draft may be sent, checking for a sending account, a non-blank To line, and
 * recipient lines the address parser accepts, and trims To and Cc before the draft is handed on.
 */
using MailKit;
using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// What the window refuses to send.
/// </summary>
public static class ComposeSendRule
{
    /// <summary>
    /// The objection to a send as it stands, or null when the send may go ahead.
    /// </summary>
    public static string? Refusal(int? accountId, MailDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // The checks run in this order, so a draft lacking both an account and a recipient reports
        // the missing account.
        if (accountId is null) return ComposeWords.NoAccountToSend;
        if (string.IsNullOrWhiteSpace(draft.To)) return ComposeWords.NoRecipient;

        return Readable(draft.To) && Readable(draft.Cc) && Readable(draft.Bcc)
            ? null
            : ComposeWords.MalformedRecipient;
    }

    /// <summary>
    /// What goes to the transport: the To and Cc lines trimmed.
    /// </summary>
    public static MailDraft Outgoing(MailDraft draft) => draft with { To = draft.To.Trim(), Cc = draft.Cc.Trim() };

    /// <summary>An empty line, or one the address parser accepts.</summary>
    private static bool Readable(string line) => string.IsNullOrWhiteSpace(line) || InternetAddressList.TryParse(line, out _);
}
