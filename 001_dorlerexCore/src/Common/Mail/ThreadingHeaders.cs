/*
 * Copies reply threading ids onto a message: In-Reply-To, then each reference one at a time. A
 * value MimeKit rejects with ArgumentException is skipped without stopping the rest. Rejected
 * values are passed to refused only after every header is set, and once each, so the same bad id
 * used in both places is reported once.
 */
using MimeKit;

namespace dorlerex.Core.Common.Mail;

public static class ThreadingHeaders
{
    public static void Apply(MimeMessage message, string? inReplyTo,
        IEnumerable<string> references, Action<string> refused)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(references);
        ArgumentNullException.ThrowIfNull(refused);

        var illFormed = new List<string>();
        if (!String.IsNullOrEmpty(inReplyTo) && !TrySet(() => message.InReplyTo = inReplyTo))
        {
            illFormed.Add(inReplyTo);
        }

        foreach (var reference in references) {
            if (!TrySet(() => message.References.Add(reference)))
            {
                illFormed.Add(reference);
            }
        }

        foreach (var header in illFormed.Distinct())
        {
            refused(header);
        }
    }


    private static bool TrySet(Action set)
    {
        try {
            set();
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
