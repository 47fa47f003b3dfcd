/*
 * Describes a system notification that a platform adapter builds: its texts, the tap argument,
 * optional buttons and how long it stays. The shorter constructor passes an empty button list, so
 * Actions is never null when that constructor is used.
 */
namespace dorlerex.Core.Common.Notifications;

/// <summary>
/// The part of a notification the platform adapters turn into a system notification.
/// </summary>
/// <param name="Title">The notification's title.</param>
/// <param name="Body">The notification's main text.</param>
/// <param name="Argument">
/// What is handed back when the notification is tapped; a platform adapter encodes the argument
/// for the tap glue compiled around it, it stays opaque at this level.
/// </param>
/// <param name="Actions">The buttons on the notification; a tap on a button hands back its argument.</param>
/// <param name="Duration">How long the notification stays.</param>
public sealed record SystemNotification(
    string Title,
    string Body,
    string Argument,
    IReadOnlyList<NotificationAction> Actions,
    NotificationDuration Duration = NotificationDuration.Short)
{
    /// <param name="title">The notification's title.</param>
    /// <param name="body">The notification's main text.</param>
    /// <param name="argument">
    /// What is handed back when the notification is tapped; a platform adapter encodes the argument
    /// for the tap glue compiled around it, it stays opaque at this level.
    /// </param>
    /// <param name="duration">How long the notification stays.</param>
    public SystemNotification(string title, string body, string argument, NotificationDuration duration = NotificationDuration.Short)
        : this(title, body, argument, [], duration)
    {
    }
}

/// <summary>
/// A button of a <see cref="SystemNotification"/>: its label and what is handed back when it is tapped.
/// </summary>
/// <param name="Label">The button's label.</param>
/// <param name="Argument">What is handed back when the button is tapped; a platform adapter encodes it for the tap glue compiled around it, it stays opaque at this level.</param>
public sealed record NotificationAction(string Label, string Argument);
