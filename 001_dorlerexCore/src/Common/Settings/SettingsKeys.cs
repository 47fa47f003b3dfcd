/*
 * Names every persisted setting and, where one exists, the typed default a reader falls back to
 * when the key is absent. Boolean and integer defaults match the fallback parameters of the
 * store's GetBool and GetInt, which answer the fallback for an absent or unparsable value. The
 * helper methods build per-item keys by appending an id to a fixed prefix, so ReadPrefix or
 * RemovePrefixAsync on that prefix reaches every item at once. The two shortcut prefixes do not
 * overlap: 'shortcuts.' differs from 'shortcut.' at its ninth character, so a prefix read of one
 * never returns keys of the other.
 */
namespace dorlerex.Core.Common.Settings;

/// <summary>
/// Keys of the persisted settings, one place, so no view spells one out. Each is read and written through the
/// process settings service.
/// </summary>
/// <remarks>Grouped by area — interface, calendar, window, mail — so one area's keys gather at one place.</remarks>
public static class SettingsKeys
{
  /// <summary>Whether the sidebar is open.</summary>
  public const string SidebarOpen = "ui.sidebar.open";

  /// <summary>The aside where a surface has one — open by default.</summary>
  public const string AsideOpen = "ui.aside.open";

  /// <summary>
  /// Per-surface keys come from AsideOpenFor, e.g. surface id 'mail' gives 'ui.aside.open.mail', so
  /// they all share the 'ui.aside.open.' prefix apart from the bare AsideOpen key.
  /// </summary>
  public const bool AsideOpenDefault = true;

  /// <summary>Light, dark, or system.</summary>
  [AppSettingsKey]
  public const string ThemeVariant = "ui.theme.variant";

  /// <summary>The spellings <see cref="ThemeVariant"/> holds.</summary>
  public const string ThemeVariantLight = "Light";

  /// <summary>
  /// The store compares values ordinally, so 'dark' and 'Dark' count as different values and
  /// writing one over the other raises Changed.
  /// </summary>
  public const string ThemeVariantDark = "Dark";

  /// <summary>Mon–Sun rather than Mon–Fri.</summary>
  [AppSettingsKey]
  public const string CalendarWeekend = "calendar.week.weekend";

  /// <summary>
  /// SetBool stores this as bool.TrueString or bool.FalseString, and GetBool parses either case
  /// back.
  /// </summary>
  public const bool CalendarWeekendDefault = true; // Mon–Sun

  /// <summary>Where the day/week/month panes open.</summary>
  public const string CalendarDayStart = "calendar.view.daystart";

  /// <summary>Alerts for calendar events.</summary>
  public const string CalendarReminders = "calendar.reminders.on";

  /// <summary>How far before the start the alert goes.</summary>
  public const string CalendarReminderLead = "calendar.reminders.lead";

  /// <summary>How a given-up reminder is marked on the source.</summary>
  public const string CalendarReminderMark = "calendar.reminders.mark";

  /// <summary>
  /// The sidebar's shelf: when it's open across the whole width the reading surface underneath is dimmed so the shelf reads as the
  /// surface in front. Off by default.
  /// </summary>
  [AppSettingsKey]
  public const string SidebarOverlay = "ui.sidebar.overlay";

  /// <summary>
  /// An absent key reads as off, so the reading surface is not dimmed until the user sets it.
  /// </summary>
  public const bool SidebarOverlayDefault = false;

  /// <summary>Which section Settings opens to — so going back lands where the user last was.</summary>
  [AppSettingsKey]
  public const string SettingsSection = "ui.settings.section";

  /// <summary>The accounts open in the sidebar.</summary>
  public const string SidebarOpenAccounts = "ui.sidebar.accounts.open";

  /// <summary>The folders open in the sidebar.</summary>
  public const string SidebarOpenFolders = "ui.sidebar.folders.open";

  /// <summary>How translucent the window is, a 50–100 share — 100 is the current look, unchanged.</summary>
  [AppSettingsKey]
  public const string GlassTranslucency = "ui.glass.translucency";

  /// <summary>No translucency.</summary>
  public const int GlassTranslucencyDefault = 100;

  /// <summary>Whether closing the window leaves k-mail running in the tray rather than ending it.</summary>
  [AppSettingsKey]
  public const string WindowCloseToTray = "ui.window.closeToTray";

  /// <summary>Off: closing the window ends k-mail.</summary>
  public const bool WindowCloseToTrayDefault = false;

  /// <summary>Main window bounds, so reopening lands where it was left.</summary>
  public const string WindowX = "ui.window.x";

  /// <summary>
  /// The bounds and the maximised flag have no default here, so each reader picks its own fallback
  /// for a window that was never saved; without one GetInt answers 0.
  /// </summary>
  public const string WindowY = "ui.window.y";
  public const string WindowWidth = "ui.window.width";
  public const string WindowHeight = "ui.window.height";
  public const string WindowMaximised = "ui.window.maximised";

  /// <summary>How long a message stays cached locally once synced.</summary>
  [AppSettingsKey]
  public const string MailCacheMonths = "mail.cache.months";

  /// <summary>
  /// Written with SetInt, the count is stored in invariant culture, so '12' parses back the same
  /// whatever the user's locale.
  /// </summary>
  public const int MailCacheMonthsDefault = 12;

  /// <summary>Interval between automatic mail syncs.</summary>
  [AppSettingsKey]
  public const string MailSyncInterval = "mail.sync.interval";

  /// <summary>
  /// A stored value that is not a plain integer, such as '7.5', fails GetInt's parse and reads as
  /// this default.
  /// </summary>
  public const int MailSyncIntervalDefault = 10;

  /// <summary>Conversation list — flat rows, one per message, when off.</summary>
  [AppSettingsKey]
  public const string MailShowConversations = "mail.list.conversations";

  public const bool MailShowConversationsDefault = true;

  /// <summary>Load remote images a mail brings.</summary>
  [AppSettingsKey]
  public const string MailLoadRemoteImages = "mail.reading.remoteImages"; // see RemoteContentBlanket
  /// <summary>
  /// RemoteContentBlanket.AllowsAll reads this same key with no fallback, so an absent key gives
  /// false there too, matching this default.
  /// </summary>
  public const bool MailLoadRemoteImagesDefault = false;

  /// <summary>Rewrite a mail's own colours for the dark shell.</summary>
  public const string MailDarkRewrite = "ui.mail.darkRewrite";

  /// <summary>Mail list's account filter (All or one account).</summary>
  public const string MailListAccount = "mail.list.account";

  /// <summary>Compose's From account.</summary>
  [AppSettingsKey]
  public const string MailSendAccount = "mail.send.account";

  /// <summary>Compose in its own window — off composes in a pane.</summary>
  [AppSettingsKey]
  public const string MailComposeInWindow = "mail.compose.window";

  public const bool MailComposeInWindowDefault = false;

  /// <summary>The compose editing surface — rich markup, or plain text.</summary>
  public const string MailComposeHtml = "mail.compose.html";

  /// <summary>Confirmation prompt on deleting.</summary>
  [AppSettingsKey]
  public const string MailConfirmDelete = "mail.delete.confirm";

  public const bool MailConfirmDeleteDefault = true; // Delete prompts

  /// <summary>Seconds a mail stays Unread before reading marks it Read (0 marks it the moment it is opened).</summary>
  [AppSettingsKey]
  public const string MailReadDelay = "mail.read.delay";

  /// <summary>
  /// With the default, a message turns Read once it has stayed open one second.
  /// </summary>
  public const int MailReadDelayDefault = 1;

  /// <summary>Send-undo window — seconds between Send and dispatch, 0 dispatches at once.</summary>
  [AppSettingsKey]
  public const string MailSendHold = "mail.send.hold";

  /// <summary>
  /// With the default, a sent message waits ten seconds before dispatch.
  /// </summary>
  public const int MailSendHoldDefault = 10;

  /// <summary>Automatic update checks.</summary>
  [AppSettingsKey]
  public const string AutoUpdate = "app.update.auto";

  public const bool AutoUpdateDefault = true;

  /// <summary>Prefix of the per-action keyboard shortcut bindings.</summary>
  public const string ShortcutPrefix = "shortcut.";

  /// <summary>Prefix of the per-command shortcut settings.</summary>
  public const string ShortcutsPrefix = "shortcuts.";

  /// <summary>Per-surface aside openness.</summary>
  [AppSettingsKey]
  public static string AsideOpenFor(string surfaceId) => AsideOpen + "." + surfaceId;

  /// <summary>The binding of one action — <paramref name="bindingId"/> its dotted id.</summary>
  public static string Shortcut(string bindingId) => ShortcutPrefix + bindingId;

  /// <summary>The shortcut of one command — <paramref name="commandId"/> its dotted command id.</summary>
  public static string Shortcuts(string commandId) => ShortcutsPrefix + commandId;
}
