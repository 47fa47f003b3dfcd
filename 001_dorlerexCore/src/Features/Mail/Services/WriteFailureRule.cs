/*
 * Turns an exception met by a mail write into one of three kinds: SignIn, Lasting or Passing.
 * KindOf decides mostly by exception type, and hands IMAP and SMTP command refusals to two helpers
 * that decide by the server's response or numeric status code. Any exception that no arm names
 * counts as Passing.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using dorlerex.Core.Common.TestRun;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>The failure-kind rule: the exception kinds a write met, and the kind each means. </summary>
public static class WriteFailureRule
{
    /// <summary>
    /// OAuth error code a refused refresh token carries. Only this code makes a token error a
    /// SignIn; any other token error falls through to Passing.
    /// </summary>
    private const string RefreshTokenRefused = "invalid_grant";

    /// <summary>The failure kind an exception a write met means.</summary>
    public static WriteFailureKind KindOf(Exception failure)
    {
        // Without this check, a null would match no type arm and fall to the discard, silently
        // reading as Passing.
        ArgumentNullException.ThrowIfNull(failure);
        // Arms are tried top to bottom and the first match wins, so reordering them can change the
        // kind of an exception that two arms would both match.
        return failure switch
        {
            AuthenticationException => WriteFailureKind.SignIn,
            Google.Apis.Auth.OAuth2.Responses.TokenResponseException { Error.Error: RefreshTokenRefused } =>
                WriteFailureKind.SignIn,

            MailUidValidityChangedException => WriteFailureKind.Lasting,
            MailMessageMissingException => WriteFailureKind.Lasting,
            DraftUidReassignedException => WriteFailureKind.Lasting,
            FolderNotFoundException => WriteFailureKind.Lasting,
            LocalDraftFileMissingException => WriteFailureKind.Lasting,
            RecipientRefusedException => WriteFailureKind.Lasting,
            MailSendRefusedException => WriteFailureKind.Lasting,
            ParseException => WriteFailureKind.Lasting,
            // What MailKit throws when an address needs SMTPUTF8 and the server does not speak it.
            NotSupportedException => WriteFailureKind.Lasting,

            ImapCommandException refusal => OfImapRefusal(refusal),
            SmtpCommandException refusal => OfSmtpRefusal(refusal),

            System.IO.IOException or System.Net.Sockets.SocketException or TimeoutException =>
                WriteFailureKind.Passing,
            ImapProtocolException or SmtpProtocolException => WriteFailureKind.Passing,
            _ => WriteFailureKind.Passing
        };
    }

    private static WriteFailureKind OfImapRefusal(ImapCommandException refusal)
    {
        // Decides by the server's response: BAD says the command or its arguments are not
        // understood, which sending it again cannot mend; NO, a refusal of unknown cause, reads
        // as Passing through the discard.
        return refusal.Response switch
        {
            ImapCommandResponse.Bad => WriteFailureKind.Lasting,

            _ => WriteFailureKind.Passing
        };
    }

    private static WriteFailureKind OfSmtpRefusal(SmtpCommandException refusal)
    {
        int code = (int)refusal.StatusCode;
        // Example: 550 lies in 500..599 and reads Lasting, while 421 fails the test and reads
        // Passing.
        if (code >= 500 && code <= 599)
        {
            return WriteFailureKind.Lasting;
        }

        return WriteFailureKind.Passing;
    }
}
