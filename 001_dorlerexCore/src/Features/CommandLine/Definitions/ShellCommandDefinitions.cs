/*
 * Lists the fixed menu commands as CommandDefinition values: each has an identifier, a display
 * title and a menu group. The yield order is the order consumers receive them in, so moving a line
 * reorders the menu. The sequence is lazy and is rebuilt on every enumeration. Two navigation
 * entries also carry a condition on the current context.
 */
using System.Collections.Generic;

using dorlerex.Core.Common.Commands;

namespace dorlerex.Core.Features.CommandLine.Definitions;

/// <summary>Everyday command names and the exact order the former shell menus used.</summary>
public sealed class ShellCommandDefinitions : ICommandDefinitionProvider
{
    /// <summary>Yields every fixed menu command in the order users have learned.</summary>
    public IEnumerable<CommandDefinition> GetDefinitions()
    {
        // Mail sync is yielded first, ahead of the view group. Later lines group by their third
        // argument, but their yield order stays interleaved.
        yield return new CommandDefinition("mail.sync", "Mail abrufen", "Mail");

        // The first three view entries each flip one piece of shell state.
        yield return new CommandDefinition("shell.toggleSidebar", "Ordnerleiste ein- / ausblenden", "Ansicht");
        yield return new CommandDefinition("shell.toggleCalendar", "Seitenbereich ein- / ausblenden", "Ansicht");
        yield return new CommandDefinition("shell.toggleTheme", "Hell / dunkel", "Ansicht");
        yield return new CommandDefinition("shell.showShortcuts", "Tastaturkürzel anzeigen", "Allgemein");
        yield return new CommandDefinition("shell.openSettings", "Einstellungen öffnen", "Allgemein");
        // The predicate is false while the mail surface is already in front, so this command
        // depends on which surface is showing.
        yield return new CommandDefinition("shell.showMail", "Mailansicht öffnen", "Navigation",
            context => context.Front != ShellSurface.Mail);
        // The calendar counterpart of the previous entry: its predicate is false while the
        // calendar is in front.
        yield return new CommandDefinition("shell.showCalendar", "Kalender öffnen", "Navigation",
            context => context.Front != ShellSurface.Calendar);
        yield return new CommandDefinition("commandBar.open", "Befehlsleiste öffnen", "Allgemein");
        yield return new CommandDefinition("shell.about", "Über dorlerex", "Allgemein");
        yield return new CommandDefinition("shell.dataFolder", "Datenordner öffnen", "Allgemein");
        yield return new CommandDefinition("shell.logFile", "Logdatei öffnen", "Allgemein");
        yield return new CommandDefinition("shell.closeWindow", "Fenster schließen", "Allgemein");
        yield return new CommandDefinition("shell.minimise", "Fenster minimieren", "Allgemein");
        yield return new CommandDefinition("shell.quit", "Beenden", "Allgemein");
        yield return new CommandDefinition("shell.restart", "Neu starten", "Allgemein");
    }
}
