/*
 * Projects the core sync state into a SyncStateChanged message and a new-mail SystemNotification
 * into a MailArrived message. The state path renames the last outcome through ToOutcome. That
 * switch throws ArgumentOutOfRangeException for any value other than Completed, Failed and
 * Superseded, including an undefined value cast to the enum.
 */
using dorlerex.Core.Common.Notifications;
using dorlerex.Core.Common.Sync;
using dorlerex.Host.Contract;

namespace dorlerex.Host.Mapping;

/// <summary>
/// Carries core's sync state and new-mail notifications off its records and onto the wire.
/// </summary>
public static class SyncNotificationMapper
{
    /// <summary>
    /// Projects one state answer, with the last outcome in this layer's own word.
    /// </summary>
    public static SyncStateChanged ToState(SyncState state)
    {
        // A null state throws before any of its fields is read.
        ArgumentNullException.ThrowIfNull(state);

        // Absent parts stay absent: a missing last outcome maps to null, and a null Progress makes
        // both Done and Total null together rather than zero. The error text and the write counts
        // pass through unchanged.
        return new SyncStateChanged(
            state.Running,
            state.LastOutcome is { } outcome ? ToOutcome(outcome) : null,
            state.LastError,
            state.Progress?.Done,
            state.Progress?.Total,
            state.WritesDone,
            state.WritesTotal);
    }

    /// <summary>
    /// Carries one shaped sweeper notification onto the wire as the message a window is sent. Core already phrases the
    /// title and the body and nothing here re-words them; the argument passes through as it is.
    /// </summary>
    public static MailArrived ToArrived(SystemNotification notification)
    {
        // The same null guard as the reminder path applies here, and the three fields copy across
        // unchanged.
        ArgumentNullException.ThrowIfNull(notification);
        return new MailArrived(notification.Title, notification.Body, notification.Argument);
    }

    /// <summary>
    /// Names the core's outcome in this layer's word, by name, and the default arm refuses anything that is not one of the
    /// three.
    /// </summary>
    private static SyncLastOutcome ToOutcome(SyncOutcome outcome) => outcome switch
    {
        SyncOutcome.Completed => SyncLastOutcome.Completed,
        SyncOutcome.Failed => SyncLastOutcome.Failed,
        SyncOutcome.Superseded => SyncLastOutcome.Superseded,
        _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "an outcome the contract does not name"),
    };
}
