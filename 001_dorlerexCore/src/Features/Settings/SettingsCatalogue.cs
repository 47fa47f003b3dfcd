/*
 * Holds the whole settings schema as static data: pages (SettingsCatalogueSection) made of boxed
 * groups whose rows are SettingEntry values, plus entries that no page shows but that still count
 * as settings. KeyedEntries flattens every keyed row of every group, in page and box order, and
 * then appends WrittenElsewhere. Find is the lookup SettingsValues uses to turn a key into an
 * entry, whose Kind decides how the value is read, checked and stored. Static property
 * initializers run top to bottom, so Sections, AsideSurfaceIds and WrittenElsewhere must stay
 * declared above KeyedEntries, which reads them while it is built. Toggle and Steps build the two
 * most common row shapes.
 */
using System.Diagnostics.CodeAnalysis;
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Common.Settings;

namespace dorlerex.Core.Features.Settings;

/// <summary>
/// The settings the app has, with their defaults and their headings.
/// </summary>
public static class SettingsCatalogue
{
    /// <summary>
    /// Page identifiers. Besides naming a page in Sections, each one is also the stored string for
    /// the remembered settings page, because SectionChoices maps every identifier to itself in its
    /// Names storage. General is also that choice's DefaultId, so a stored string that matches no
    /// page reads back as General.
    /// </summary>
    public const string General = "general";

    /// <summary>
    /// Accounts, Commands and About hold no groups in Sections, so nothing under them reaches
    /// KeyedEntries.
    /// </summary>
    public const string Accounts = "accounts";

    /// <summary>
    /// The Sync page holds two Steps rows and a keyless Note row. The note only describes and never
    /// reaches KeyedEntries.
    /// </summary>
    public const string Sync = "sync";

    /// <summary>
    /// Appearance's one choice row, ui.theme.variant, keeps names in its Names storage. Light and
    /// dark store their mapped strings, while auto maps to null: SettingsValues writes that by
    /// removing the key, and reads it back when the store returns null.
    /// </summary>
    public const string Appearance = "appearance";

    /// <summary>
    /// Keyboard has no page in Sections, only a place among SectionChoices, so it is a valid stored
    /// value for the remembered page while no rows are listed under it.
    /// </summary>
    public const string Keyboard = "keyboard";

    public const string Commands = "commands";

    public const string About = "about";

    /// <summary>
    /// Menu titles, reused as the labels of SectionChoices so that the remembered-page choice reads
    /// the same as the page it names.
    /// </summary>
    public const string GeneralTitle = "Allgemein";

    public const string AccountsTitle = "Konten";

    public const string SyncTitle = "Synchronisation";

    public const string AppearanceTitle = "Erscheinungsbild";

    public const string KeyboardTitle = "Shortcuts";

    public const string CommandsTitle = "Befehle";

    public const string AboutTitle = "Über";

    /// <summary>
    /// The mail sidebar.
    /// </summary>
    public const string MailSurfaceId = "mail";

    /// <summary>
    /// The calendar sidebar.
    /// </summary>
    public const string CalendarSurfaceId = "calendar";

    /// <summary>
    /// The settings sidebar. Together with the two above it goes into AsideSurfaceIds, and
    /// WrittenElsewhere adds one toggle per surface, keyed by SettingsKeys.AsideOpenFor and
    /// defaulting to true.
    /// </summary>
    public const string SettingsSurfaceId = "settings";

    /// <summary>
    /// The sidebars whose open state is kept as a setting of its own.
    /// </summary>
    public static IReadOnlyList<string> AsideSurfaceIds { get; } = [MailSurfaceId, CalendarSurfaceId, SettingsSurfaceId];

    /// <summary>
    /// The slot the updates group carries below its toggle.
    /// </summary>
    public const string UpdatesVersionSlotId = "updates.version";

    /// <summary>
    /// The categories the settings live in, in the order the page shows them. Each group inside a page is one box of the grid.
    /// </summary>
    public static IReadOnlyList<SettingsCatalogueSection> Sections { get; } =
    [
        new(
            Id: General,
            Title: GeneralTitle,
            Groups:
            [
                new(
                    Heading: "MAIL-LISTE",
                    Rows:
                    [
                        Toggle("mail.list.conversations", "Unterhaltungen falten", "Eine Zeile pro Unterhaltung statt pro Nachricht.", fallback: true),
                        Toggle("mail.delete.confirm", "Vor dem Löschen fragen", "Der Papierkorb fragt beim Leeren immer.", fallback: true),
                        Toggle("mail.reading.remoteImages", "Externe Bilder immer laden", "Aus. Ein geladenes Bild verrät dem Absender, wann und von wo gelesen wurde.", fallback: false),
                        Steps("mail.read.delay", "Als gelesen markieren", null, labels: MailReadDelayOptions.Labels, valueAt: MailReadDelayOptions.Seconds, indexOf: MailReadDelayOptions.IndexOf, fallback: 1),
                    ]),
                new(
                    Heading: "FENSTER",
                    Rows:
                    [
                        Toggle("ui.window.closeToTray", "Ins Tray minimieren", "dorlerex wird in den Tray minimiert und holt weiter Mail.", fallback: false),
                    ]),
                new(
                    Heading: "SCHREIBEN",
                    Rows:
                    [
                        Toggle("mail.compose.window", "In eigenem Fenster schreiben", "Aus ist die Karte im Lesebereich: die Antwort steht über der Nachricht, die sie beantwortet. An öffnet jede Nachricht in einem eigenen Fenster. Eine einzelne Nachricht lässt sich so oder so aufklappen, mit dem Knopf im Kopf der Karte.", fallback: false),
                    ]),
                new(
                    Heading: "SENDEN",
                    Rows:
                    [
                        new(
                            Key: "mail.send.account",
                            Label: "Standardabsender",
                            Hint: "Von welchem Konto eine neue Mail und eine Antwort ausgehen. \"Wie die Mail einging\" antwortet aus dem Postfach, an das sie adressiert war; ein Konto sendet immer von dort, wo auch immer die Mail ankam. In der offenen Mail lässt sich der Absender jederzeit ändern, im Kopf der Karte oder mit \"absender\" in der Befehlsleiste.",
                            Kind: new SettingKind.Choice(
                                Choices: [SenderChoices.First],
                                Style: SettingChoiceStyle.ListBelow,
                                DefaultId: SenderChoices.First.Id,
                                Storage: new SettingChoiceStorage.Account())),
                        Steps("mail.send.hold", "Senden verzögern", "So lange lässt sich eine gesendete Mail zurückholen.", labels: MailSendHoldOptions.Labels, valueAt: MailSendHoldOptions.Seconds, indexOf: MailSendHoldOptions.IndexOf, fallback: 10),
                    ]),
                new(
                    Heading: "UPDATES",
                    Rows:
                    [
                        Toggle(
                            key: "app.update.auto",
                            label: "Automatisch nach Updates suchen",
                            hint: "Sucht alle zwei Stunden und lädt im Hintergrund. Installiert wird erst beim Beenden.",
                            fallback: true),
                        new SettingEntry(Key: null, Label: null, Hint: null, Kind: new SettingKind.Slot(UpdatesVersionSlotId)),
                    ]),
            ]),
        new(
            Id: Accounts,
            Title: AccountsTitle,
            Groups: []),
        new(
            Id: Sync,
            Title: SyncTitle,
            Groups:
            [
                new(
                    Heading: "ABRUF",
                    Rows:
                    [
                        Steps("mail.sync.interval", "Automatisch abrufen", "Gilt sofort. dorlerex ruft auch einmal beim Start ab.", labels: MailSyncIntervalOptions.Labels, valueAt: MailSyncIntervalOptions.Minutes, indexOf: MailSyncIntervalOptions.IndexOf, fallback: 10),
                    ]),
                new(
                    Heading: "LOKALER SPEICHER",
                    Rows:
                    [
                        Steps("mail.cache.months", "Cache-Tiefe", "Gilt ab dem nächsten Synchronisieren.", labels: MailCacheDepthOptions.Labels, valueAt: MailCacheDepthOptions.Months, indexOf: MailCacheDepthOptions.IndexOf, fallback: 12),
                        new SettingEntry(
                            Key: null,
                            Label: "Ordner",
                            Hint: null,
                            Kind: new SettingKind.Note("Alle abonnierten Ordner, dazu Posteingang, Gesendet, Entwürfe, Archiv, Spam und Papierkorb.")),
                    ]),
            ]),
        new(
            Id: Appearance,
            Title: AppearanceTitle,
            Groups:
            [
                new(
                    Heading: "ERSCHEINUNGSBILD",
                    Rows:
                    [
                        new SettingEntry(
                            Key: "ui.theme.variant",
                            Label: null,
                            Hint: null,
                            Kind: new SettingKind.Choice(
                                Choices:
                                [
                                    new SettingChoice("light", "Hell"),
                                    new SettingChoice("dark", "Dunkel"),
                                    new SettingChoice("auto", "Automatisch"),
                                ],
                                Style: SettingChoiceStyle.Tiles,
                                DefaultId: "auto",
                                Storage: new SettingChoiceStorage.Names(new Dictionary<string, string?> { ["light"] = "Light", ["dark"] = "Dark", ["auto"] = null }))),
                    ]),
                new(
                    Heading: "SEITENLEISTE",
                    Rows:
                    [
                        Toggle("ui.sidebar.overlay", "Immer überlagern", "Sonst schiebt sie den Inhalt beiseite, solange Platz ist.", fallback: false),
                        new("ui.glass.translucency", "Glas-Transparenz", null, new SettingKind.Range(Min: 0, Max: 100, Step: 10, Default: 100)),
                    ]),
            ]),
        new(
            Id: Commands,
            Title: CommandsTitle,
            Groups: []),
        new(
            Id: About,
            Title: AboutTitle,
            Groups: []),
    ];

    /// <summary>
    /// Written elsewhere, so absent from every list of rows above, but settings all the same and so known to find and to clear.
    /// </summary>
    public static IReadOnlyList<SettingEntry> WrittenElsewhere { get; } =
    [
        Toggle("calendar.week.weekend", null, null, fallback: true),
        Toggle(SettingsKeys.MailDarkRewrite, null, null, fallback: true),
        new SettingEntry(
            Key: "ui.settings.section",
            Label: null,
            Hint: null,
            Kind: new SettingKind.Choice(
                Choices: SectionChoices(),
                Style: SettingChoiceStyle.List,
                DefaultId: General,
                Storage: new SettingChoiceStorage.Names(SectionChoices().ToDictionary(choice => choice.Id, choice => choice.Id)))),
        .. AsideSurfaceIds.Select(surface => Toggle(SettingsKeys.AsideOpenFor(surface), null, null, fallback: true)),
    ];

    /// <summary>
    /// Every entry of the catalogue that stands for a setting, group by group and then what is written elsewhere.
    /// </summary>
    public static IReadOnlyList<SettingEntry> KeyedEntries { get; } =
    [
        .. Sections.SelectMany(section => section.Groups).SelectMany(group => group.Rows).Where(row => row.Key is not null),
        .. WrittenElsewhere,
    ];

    /// <summary>
    /// Linear scan over KeyedEntries. An unknown key, or null, yields null, because keyless rows
    /// such as notes and slots were filtered out. If two entries ever shared a key, the one listed
    /// first (page rows before WrittenElsewhere) would win.
    /// </summary>
    public static SettingEntry? Find(string key) => KeyedEntries.FirstOrDefault(entry => entry.Key == key);

    /// <summary>
    /// The fallback becomes the toggle kind's Default, which SettingsValues.ValueOfAsync hands to
    /// GetBool as the fallback. Label and hint may be null for toggles that no page shows.
    /// </summary>
    private static SettingEntry Toggle(string key, string? label, string? hint, bool fallback) => new(key, label, hint, new SettingKind.Toggle(fallback));

    /// <summary>
    /// Turns a table of options into a list choice. Position i gets the label labels[i] and the id
    /// valueAt(i) written as a number, so the id is the stored value itself, not its position; with
    /// fallback 10 the DefaultId is "10". The indexOf function travels in the Steps storage so that
    /// reading can map a stored number back to a position in Choices. This means labels, valueAt
    /// and indexOf have to describe the same table in the same order. The list is built once,
    /// together with the catalogue.
    /// </summary>
    private static SettingEntry Steps(string key, string label, string? hint, IReadOnlyList<string> labels, Func<int, int> valueAt, Func<int, int> indexOf, int fallback) =>
        new(
            Key: key,
            Label: label,
            Hint: hint,
            Kind: new SettingKind.Choice(
                Choices: labels.Select((word, index) => new SettingChoice(Number(valueAt(index)), word)).ToList(),
                Style: SettingChoiceStyle.List,
                DefaultId: Number(fallback),
                Storage: new SettingChoiceStorage.Steps(indexOf)));

    /// <summary>
    /// The settings pages as choices, each with its identifier and its title.
    /// </summary>
    private static List<SettingChoice> SectionChoices() =>
    [
        new(General, GeneralTitle),
        new(Accounts, AccountsTitle),
        new(Sync, SyncTitle),
        new(Appearance, AppearanceTitle),
        new(Keyboard, KeyboardTitle),
        new(Commands, CommandsTitle),
        new(About, AboutTitle),
    ];

    /// <summary>
    /// Invariant culture keeps the ids in the same digits that SettingsValues parses with int.Parse
    /// under the invariant culture, so the user's culture cannot change how an id is written or
    /// read back.
    /// </summary>
    private static string Number(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// One settings page, laid out group by group.
/// </summary>
/// <param name="Id">
/// Which settings page this is.
/// </param>
/// <param name="Title">
/// What its menu entry reads.
/// </param>
/// <param name="Groups">
/// The boxes the page is laid out in, one per heading, in the order they are shown.
/// </param>
public sealed record SettingsCatalogueSection(string Id, string Title, IReadOnlyList<SettingsCatalogueGroup> Groups);

/// <summary>
/// One box of a settings page's grid: what it is called and which settings sit in it, in order.
/// </summary>
/// <param name="Heading">
/// What the caption above the box says.
/// </param>
/// <param name="Rows">
/// The settings in the box, top to bottom.
/// </param>
public sealed record SettingsCatalogueGroup(string Heading, IReadOnlyList<SettingEntry> Rows);
