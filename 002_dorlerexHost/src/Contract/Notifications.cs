namespace dorlerex.Host.Contract;

/// <summary>
/// Every notification the host may send to its clients, each with the method name it
/// carries on the wire.
/// </summary>
public static class Notifications
{
    /// <summary>An account was added, removed, or changed.</summary>
    public static readonly HostNotification<AccountsChanged> AccountsChanged = new("accounts/changed");

    /// <summary>Folders changed.</summary>
    public static readonly HostNotification<FoldersChanged> FoldersChanged = new("folders/changed");

    /// <summary>The search scope changed.</summary>
    public static readonly HostNotification<ScopeState> ScopeChanged = new("scope/changed");

    /// <summary>The mailing lists changed.</summary>
    public static readonly HostNotification<ListsChanged> ListsChanged = new("lists/changed");

    /// <summary>Messages changed.</summary>
    public static readonly HostNotification<MessagesChanged> MessagesChanged = new("messages/changed");

    /// <summary>Calendar invitations changed.</summary>
    public static readonly HostNotification<InvitationsChanged> InvitationsChanged = new("invitations/changed");

    /// <summary>Calendar events changed.</summary>
    public static readonly HostNotification<CalendarChanged> CalendarChanged = new("calendar/changed");

    /// <summary>A setting changed.</summary>
    public static readonly HostNotification<SettingValueEntry> SettingsChanged = new("settings/changed");

    /// <summary>A shortcut changed.</summary>
    public static readonly HostNotification<ShortcutsChanged> ShortcutsChanged = new("shortcuts/changed");

    /// <summary>Aliases changed.</summary>
    public static readonly HostNotification<AliasesChanged> AliasesChanged = new("aliases/changed");

    /// <summary>Macros changed.</summary>
    public static readonly HostNotification<MacrosChanged> MacrosChanged = new("macros/changed");

    /// <summary>The sync state of an account changed.</summary>
    public static readonly HostNotification<SyncStateChanged> SyncState = new("sync/state");

    /// <summary>New mail arrived.</summary>
    public static readonly HostNotification<MailArrived> MailArrived = new("mail/arrived");

    /// <summary>A reminder's time came up.</summary>
    public static readonly HostNotification<ReminderDue> ReminderDue = new("reminders/due");

    /// <summary>An unread count changed.</summary>
    public static readonly HostNotification<UnreadChanged> UnreadChanged = new("unread/changed");

    /// <summary>A pending write was taken back.</summary>
    public static readonly HostNotification<WriteTakenBack> WriteTakenBack = new("writes/takenBack");

    /// <summary>Writes are waiting for an account to sign in again.</summary>
    public static readonly HostNotification<WritesWaitingForSignIn> WritesWaitingForSignIn = new("writes/waitingForSignIn");

    /// <summary>A write left its result in both accounts.</summary>
    public static readonly HostNotification<WriteLeftInBothAccounts> WriteLeftInBothAccounts = new("writes/leftInBothAccounts");

    /// <summary>The server copy of a sent message changed state.</summary>
    public static readonly HostNotification<ComposeServerCopy> ComposeServerCopy = new("compose/serverCopy");

    /// <summary>The state of a send changed.</summary>
    public static readonly HostNotification<ComposeSendState> ComposeSendState = new("compose/sendState");

    /// <summary>Every notification, in one place.</summary>
    public static IReadOnlyList<HostNotification> All { get; } =
    [
        AccountsChanged, FoldersChanged, ScopeChanged, ListsChanged, MessagesChanged, InvitationsChanged,
        CalendarChanged, SettingsChanged, ShortcutsChanged, AliasesChanged, MacrosChanged,
        SyncState, MailArrived, ReminderDue, UnreadChanged,
        WriteTakenBack, WritesWaitingForSignIn, WriteLeftInBothAccounts, ComposeServerCopy, ComposeSendState,
    ];
}
