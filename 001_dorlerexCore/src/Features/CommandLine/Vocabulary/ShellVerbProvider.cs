/*
 * Supplies the desktop shell's vocabulary through ICommandProvider as two lists. The first is the
 * objects, each a main noun with alternate spellings. The second is the commands, each pairing a
 * verb with one of those nouns, a command id and optional aliases, icon, unavailable text or
 * parameter. Both methods build new descriptors on every call, and no state is kept between calls
 * or shared between the two lists.
 */
using System.Collections.Generic;
using dorlerex.Core.Features.CommandLine.Registry;

namespace dorlerex.Core.Features.CommandLine.Vocabulary;

/// <summary>
/// Bringt die Verben der Desktop-Shell mit: Einstellungen und Ansichten öffnen, Leisten und
/// Thema umschalten, Fenster und Programm steuern und die dateigebundenen Wege.
/// </summary>
public sealed class ShellVerbProvider : ICommandProvider
{
    /// <summary>
    /// The first string of each object is its main noun. Aliases add English words and, for nouns
    /// with an umlaut or ß, an ASCII spelling: 'tastaturkürzel' also gets 'tastaturkuerzel', and
    /// 'über' also gets 'ueber'.
    /// </summary>
    public IEnumerable<CommandObjectDescriptor> GetObjects() =>
    [
        new("einstellungen") { Aliases = ["settings"] },
        new("tastaturkürzel") { Aliases = ["tastaturkuerzel", "shortcuts"] },
        new("ordnerleiste") { Aliases = ["sidebar"] },
        new("seitenbereich") { Aliases = ["panel", "seitenspalte"] },
        new("kalender") { Aliases = ["calendar", "termine"] },
        new("mailansicht") { Aliases = ["posteingang", "eingang", "inbox"] },
        new("thema") { Aliases = ["theme"] },
        new("datenordner") { Aliases = ["daten", "datenverzeichnis", "data"] },
        new("log") { Aliases = ["protokoll", "logdatei"] },
        new("über") { Aliases = ["ueber", "about"] },
        new("fenster") { Aliases = ["window"] },
        new("programm") { Aliases = ["app"], IsImplicit = true },
    ];

    /// <summary>
    /// The commands are produced lazily with yield return, in the order written. Each ObjectNoun is
    /// spelled exactly as a main noun from GetObjects, except 'mail', which has no object here, so
    /// keep the two lists in step when renaming a noun.
    /// </summary>
    public IEnumerable<CommandDescriptor> GetCommands()
    {
        yield return new CommandDescriptor
        {
            Verb = "abrufen", ObjectNoun = "mail", Aliases = ["sync", "refresh"],
            CommandId = "mail.sync", Unavailable = "Läuft schon",
        };
        // Verb aliases belong to each descriptor and not to the verb. Every 'öffnen' command here
        // therefore repeats 'oeffnen', and a new 'öffnen' command needs it too to offer the same
        // ASCII spelling.
        yield return new CommandDescriptor
        {
            Verb = "öffnen", ObjectNoun = "einstellungen", Aliases = ["oeffnen"],
            CommandId = "shell.openSettings",
            Parameters = [new("bereich", "section")
            {
                // This is the only command with a parameter. Its value kind is SettingsSection, it
                // is marked Greedy, and its Prompt asks which section is meant.
                Aliases = ["section"], Value = CommandValueKind.SettingsSection,
                Greedy = true, Prompt = "Welcher Bereich?",
            }],
        };
        yield return new CommandDescriptor
        {
            Verb = "öffnen", ObjectNoun = "mailansicht", Aliases = ["oeffnen"],
            CommandId = "shell.showMail", Unavailable = "Die Mail-Ansicht ist schon offen",
        };
        // The 'anzeigen', 'minimieren' and 'umschalten' commands carry no verb aliases, unlike
        // most of their neighbours.
        yield return new CommandDescriptor
        {
            Verb = "anzeigen", ObjectNoun = "tastaturkürzel", CommandId = "shell.showShortcuts",
        };
        yield return new CommandDescriptor
        {
            Verb = "umschalten", ObjectNoun = "ordnerleiste", CommandId = "shell.toggleSidebar",
            Icon = "IconSidebar",
        };
        yield return new CommandDescriptor
        {
            Verb = "umschalten", ObjectNoun = "seitenbereich", CommandId = "shell.toggleCalendar",
            Icon = "IconSidebarRight",
        };
        yield return new CommandDescriptor
        {
            Verb = "öffnen", ObjectNoun = "kalender", Aliases = ["oeffnen"],
            CommandId = "shell.showCalendar", Icon = "IconCalendar",
            Unavailable = "Die Kalender-Ansicht ist schon offen",
        };
        yield return new CommandDescriptor
        {
            Verb = "anzeigen", ObjectNoun = "über", CommandId = "shell.about", Icon = "IconHelp",
        };
        yield return new CommandDescriptor
        {
            Verb = "öffnen", ObjectNoun = "datenordner", Aliases = ["oeffnen"],
            CommandId = "shell.dataFolder", Icon = "IconFolder",
        };
        yield return new CommandDescriptor
        {
            Verb = "öffnen", ObjectNoun = "log", Aliases = ["oeffnen"],
            CommandId = "shell.logFile", Icon = "IconDrafts",
        };
        yield return new CommandDescriptor
        {
            Verb = "minimieren", ObjectNoun = "fenster", CommandId = "shell.minimise",
        };
        yield return new CommandDescriptor
        {
            Verb = "schließen", ObjectNoun = "fenster", Aliases = ["schliessen"],
            CommandId = "shell.closeWindow", Icon = "IconClose",
        };
        // Both 'beenden' and 'neustarten' name 'programm', the only object that GetObjects marks
        // IsImplicit.
        yield return new CommandDescriptor
        {
            Verb = "beenden", ObjectNoun = "programm", Aliases = ["quit", "exit"],
            CommandId = "shell.quit", Icon = "IconClose",
        };
        yield return new CommandDescriptor
        {
            Verb = "neustarten", ObjectNoun = "programm", Aliases = ["neustart", "restart"],
            CommandId = "shell.restart", Icon = "IconSync",
        };
        yield return new CommandDescriptor
        {
            Verb = "umschalten", ObjectNoun = "thema", CommandId = "shell.toggleTheme",
            Icon = "IconMoon",
        };
    }
}
