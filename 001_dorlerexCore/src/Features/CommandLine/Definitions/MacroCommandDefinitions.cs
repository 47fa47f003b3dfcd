/*
 * Supplies the two macro commands in group "Allgemein": recording is offered only while the
 * ShortcutScope flag CommandBarOpen is set, and saving only when the context has a recording.
 */
using dorlerex.Core.Common.Commands;

namespace dorlerex.Core.Features.CommandLine.Definitions;

public sealed class MacroCommandDefinitions : ICommandDefinitionProvider
{
    public IEnumerable<CommandDefinition> GetDefinitions()
    {
        yield return new CommandDefinition(
            "commandBar.recordMacro",
            "Zeile aufzeichnen",
            "Allgemein",
            context => context.Scopes.HasFlag(ShortcutScope.CommandBarOpen));

        yield return new CommandDefinition(
            "commandBar.saveMacro",
            "Zeile als Makro speichern",
            "Allgemein",
            context => context.HasRecording);
    }
}
