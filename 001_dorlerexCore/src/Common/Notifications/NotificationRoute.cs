/*
 * Turns the opaque argument handed back by a notification tap into a NotificationRoute, a closed
 * set of records naming the screen to open. Parse tests the argument's prefixes in a fixed order,
 * and any text it cannot read falls back to ShowApp, so a tap always leads somewhere.
 */
namespace dorlerex.Core.Common.Notifications;

/// <summary>
/// Where a tap on the notification leads.
/// </summary>
public abstract record NotificationRoute
{
    /// <summary>
    /// Just brings the app into the foreground.
    /// </summary>
    public sealed record ShowApp : NotificationRoute;

    /// <summary>
    /// Opens the inbox in the App.
    /// </summary>
    public sealed record ShowInbox : NotificationRoute;

    /// <summary>
    /// Opens the mail message with the given <paramref name="Uid"/> in the folder with the given
    /// <paramref name="FolderId"/> of the account with the given <paramref name="AccountId"/>.
    /// </summary>
    public sealed record OpenMessage(int AccountId, long FolderId, long Uid) : NotificationRoute;

    /// <summary>
    /// Opens the calendar event with the given <paramref name="EventId"/> in the calendar App.
    /// </summary>
    public sealed record OpenEvent(int EventId) : NotificationRoute;
}

/// <summary>
/// Parses the argument handed back when a notification is tapped.
/// </summary>
public static class NotificationRoutes
{
    /// <summary>
    /// Parses <paramref name="argument"/>; an argument that is no route shows the App.
    /// </summary>
    public static NotificationRoute Parse(string argument)
    {
        // A null, empty or whitespace-only argument carries no route.
        if (string.IsNullOrWhiteSpace(argument))
        {
            return new NotificationRoute.ShowApp();
        }

        // The prefix match is ordinal and case-sensitive; "calendar:open:42" yields OpenEvent(42),
        // while "calendar:open:x" fails the parse and ends as ShowApp.
        if (argument.StartsWith("calendar:open:", StringComparison.Ordinal)
            && int.TryParse(argument["calendar:open:".Length..], out var eventId))
        {
            return new NotificationRoute.OpenEvent(eventId);
        }

        if (argument == "mail:new")
        {
            return new NotificationRoute.ShowInbox();
        }

        // "mail:open:3:17:905" splits into ["3","17","905"] and yields OpenMessage(3, 17, 905).
        if (argument.StartsWith("mail:open:", StringComparison.Ordinal))
        {
            var parts = argument["mail:open:".Length..]
                .Split(':');
            // Two or four parts, or any part that does not parse, fall through to ShowApp instead
            // of opening a wrong message.
            if (parts.Length == 3
                && int.TryParse(parts[0], out var accountId)
                && long.TryParse(parts[1], out var folderId)
                && long.TryParse(parts[2], out var uid))
            {
                return new NotificationRoute.OpenMessage(accountId, folderId, uid);
            }
        }

        return new NotificationRoute.ShowApp();
    }
}
