/*
 * Builds the system notification for new mail. One message is named by its sender and subject and
 * a tap opens it ("mail:open:account:folder:uid"); several are counted, with up to three senders,
 * and a tap shows the inbox ("mail:new"). No new mail gives no notification.
 */
using System.Globalization;
using dorlerex.Core.Common.Notifications;

namespace dorlerex.Core.Common.Sync;

/// <summary>What the operating system is told about mail that arrived.</summary>
public static class NewMailText
{
    /// <summary>How many senders a notification for several messages names.</summary>
    private const int NamedSenders = 3;

    public static IReadOnlyList<SystemNotification> For(NewMailSummary arrivals)
    {
        ArgumentNullException.ThrowIfNull(arrivals);

        if (arrivals.Count == 0)
        {
            return [];
        }

        if (arrivals.Count == 1)
        {
            var one = arrivals.Messages[0];
            // The ids are formatted invariantly, so NotificationRoutes reads the argument back
            // under every culture.
            return [new SystemNotification(
                one.Sender ?? "Neue Nachricht",
                string.IsNullOrWhiteSpace(one.Subject) ? "(Kein Betreff)" : one.Subject,
                string.Create(CultureInfo.InvariantCulture, $"mail:open:{one.AccountId}:{one.FolderId}:{one.Uid}"))];
        }

        var senders = arrivals.Messages.Select(message => message.Sender).OfType<string>().Distinct().ToList();
        // Example: five messages from A, B, C and D read "Von A, B, C und weiteren".
        var body = senders.Count == 0
            ? "Im Posteingang"
            : "Von " + string.Join(", ", senders.Take(NamedSenders)) + (senders.Count > NamedSenders ? " und weiteren" : "");

        return [new SystemNotification($"{arrivals.Count} neue Nachrichten", body, "mail:new")];
    }
}
