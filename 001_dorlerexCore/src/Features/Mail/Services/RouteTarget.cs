namespace dorlerex.Core.Features.Mail.Services;

/// <summary>Where a mail or calendar route points.</summary>
public abstract record RouteTarget
{
    /// <summary>Decides nothing; the caller keeps its current target.</summary>
    public sealed record None : RouteTarget;

    /// <summary>The message is no longer there.</summary>
    public sealed record Gone : RouteTarget;

    /// <summary>Opens the inbox.</summary>
    public sealed record Inbox : RouteTarget;

    /// <summary>The message at the folder and placement, together with its thread.</summary>
    public sealed record Message(MailFolderInfo Folder, int PlacementId, int ThreadId) : RouteTarget;

    /// <summary>The calendar event, shown at its date.</summary>
    public sealed record Event(int EventId, System.DateOnly Date) : RouteTarget;

    /// <summary>The calendar event is no longer there.</summary>
    public sealed record EventGone : RouteTarget;
}
