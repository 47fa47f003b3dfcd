/*
 * Merges the new mail of every account in a pass into one summary and turns it into notifications.
 * Arrived is raised only when that produces at least one notification.
 */
namespace dorlerex.Core.Common.Sync;

public sealed record ArrivalPass(int Count, IReadOnlyList<dorlerex.Core.Common.Notifications.SystemNotification> Notifications);

public sealed class ArrivalFeed {
    public event Action<ArrivalPass>? Arrived;

    public void Announce(IReadOnlyList<AccountSyncResult> results) {
        ArgumentNullException.ThrowIfNull(results);

        var arrivals = results.Aggregate(NewMailSummary.None, (all, result) => all.Plus(result.Arrivals));
        var notifications = NewMailText.For(arrivals);
        if (notifications.Count == 0) {
            return;
        }

        Arrived?.Invoke(new ArrivalPass(arrivals.Count, notifications));
    }
}
