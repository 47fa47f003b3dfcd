/*
 * Builds a new draft from parsed command arguments: the "to", "cc" and "bcc" keys each collect
 * every repeated value into one comma-separated list, and the "subject" key supplies the subject.
 */
using dorlerex.Core.Common.Commands;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The draft a command opens: its recipients and subject taken from the command's
/// arguments, everything else at <see cref="MailDraft"/>'s defaults.
/// </summary>
public static class DraftFromCommand
{
    /// <param name="arguments">The command's parsed arguments; its recipient keys repeat.</param>
    public static MailDraft For(CommandArguments arguments)
    {
        // Missing keys never leave null fields: a missing subject becomes empty text, and a
        // missing recipient key becomes an empty list string.
        return new MailDraft
        {
            To = Addresses(arguments, "to"),
            Cc = Addresses(arguments, "cc"),
            Bcc = Addresses(arguments, "bcc"),
            Subject = arguments.Text("subject") ?? string.Empty,
        };
    }

    /// <summary>
    /// The repeated recipient values as the comma-separated list a draft keeps.
    /// </summary>
    static string Addresses(CommandArguments arguments, string key)
    {
        // Example: arguments to=a@x and to=b@y give "a@x, b@y"; with no values for the key,
        // string.Join returns an empty string.
        return string.Join(", ", arguments.All(key));
    }
}
