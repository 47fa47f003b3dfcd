/*
 * Turns a core SystemNotification from the reminder sweep into the ReminderDue message, copying
 * the title, body and argument unchanged.
 */
using dorlerex.Core.Common.Notifications;
using dorlerex.Host.Contract;

namespace dorlerex.Host.Mapping;

/// <summary>
/// Carries the sweep's one answer off core's event and into its wire message. The lines cross verbatim.
/// </summary>
public static class ReminderMapper
{
    /// <summary>
    /// Reads one sweeper notification as the message a window is sent. Core already phrases the text and nothing here
    /// re-words it; the argument passes through as it is.
    /// </summary>
    public static ReminderDue ToDue(SystemNotification notification)
    {
        // A null notification fails here with ArgumentNullException before any field is read.
        ArgumentNullException.ThrowIfNull(notification);
        return new ReminderDue(notification.Title, notification.Body, notification.Argument);
    }
}
