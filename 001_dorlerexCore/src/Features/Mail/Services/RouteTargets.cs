/*
 * Resolves a notification argument on the thread pool into a RouteTarget. The argument is parsed
 * into a route, and an inbox route maps straight to Inbox. A message route is checked against the
 * known folders and then looked up by IMAP uid. An event route is looked up by id and turned into
 * a local day. Each lookup opens its own short-lived context from the factory and reads without
 * tracking, and any route of another kind yields None.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Common.Notifications;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace dorlerex.Core.Features.Mail.Services;

/// Löst das Ziel einer Benachrichtigung auf: Posteingang, Nachricht oder Termin
public sealed class RouteTargets(
    MailFolderQuery folders,
    IDbContextFactory<MailDbContext> dbFactory,
    BackgroundWork background)
{
    /// Text, wenn die Nachricht eines Ziels nicht mehr vorhanden ist
    public const string GoneSentence = "Die Nachricht liegt nicht mehr vor.";

    /// Löst im Thread-Pool auf, damit die Datenbankabfragen den Aufrufer nicht blockieren
    public Task<RouteTarget> ResolveAsync(string argument, CancellationToken cancellationToken = default)
        => background.Track(Task.Run(() => ResolveOnPoolAsync(argument, cancellationToken), cancellationToken));

    private async Task<RouteTarget> ResolveOnPoolAsync(string argument, CancellationToken cancellationToken)
    {
        var route = NotificationRoutes.Parse(argument);

        if (route is NotificationRoute.ShowInbox)
            return new RouteTarget.Inbox();

        if (route is NotificationRoute.OpenMessage open)
            return await FindAsync(open, cancellationToken);

        if (route is NotificationRoute.OpenEvent openEvent)
            return await FindEventAsync(openEvent, cancellationToken);

        return new RouteTarget.None();
    }

    /// Der lokale Tag des Termins, zu dem die Ansicht springt
    private async Task<RouteTarget> FindEventAsync(NotificationRoute.OpenEvent open, CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);

        // Casting Start to a nullable makes a missing row come back as null instead of a default
        // DateTimeOffset, so a deleted event can be told apart.
        var start = await db.CalendarEvents.AsNoTracking()
            .Where(row => row.Id == open.EventId)
            .Select(row => (DateTimeOffset?) row.Start)
            .FirstOrDefaultAsync(cancellationToken);

        if (start is null)
            return new RouteTarget.EventGone();

        // The day depends on the machine's local time zone, so one event can fall on different
        // days in different zones.
        var day = LocalDayRule.DayOf(start.Value, TimeZoneInfo.Local);

        return new RouteTarget.Event(open.EventId, day);
    }

    private async Task<RouteTarget> FindAsync(NotificationRoute.OpenMessage open, CancellationToken cancellationToken)
    {
        // The folder must match both folder id and account id, and a miss returns Gone before any
        // context is opened.
        var folderInfo = (await folders.GetFoldersAsync(cancellationToken))
            .FirstOrDefault(info => info.FolderId == open.FolderId && info.AccountId == open.AccountId);

        if (folderInfo is null)
            return new RouteTarget.Gone();

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);

        var reference = await db.MailFolderMessages.AsNoTracking()
            .Where(row => row.FolderId == open.FolderId && row.ImapUid == open.Uid)
            .Select(row => new { row.Id, row.Message.ThreadId })
            .FirstOrDefaultAsync(cancellationToken);

        // Both a missing folder and a missing message give the same Gone target.
        return reference is null
            ? new RouteTarget.Gone()
            : new RouteTarget.Message(folderInfo, reference.Id, reference.ThreadId);
    }
}
