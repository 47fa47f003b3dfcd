/*
 * Turns the command definitions into summary rows, keeping only the definitions whose id is
 * runnable, in the definitions' order. Each row takes its id, title and group from the definition
 * and its phrase from the registry's entry for that id.
 */
using dorlerex.Core.Common.Commands;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// The table the command summary reads, from what runs and the words it answers to, so it
/// lists what the user can do.
///
/// Each runnable command becomes a row, with the phrase the bar knows it by when the bar
/// has it.
/// </summary>
public sealed class CommandRowQuery
{
    private readonly CommandDefinitions m_definitions;
    private readonly CommandRegistry m_registry;

    public CommandRowQuery(CommandDefinitions definitions, CommandRegistry registry)
    {
        m_definitions = definitions;
        m_registry = registry;
    }

    /// <summary>
    /// What the given commands show, as the bar does, in the order the definitions give.
    /// </summary>
    public IReadOnlyList<CommandRow> Of(IReadOnlySet<string> runnable)
    {
        // Fails early, because runnable is read for every definition and is also passed on to
        // ById.
        ArgumentNullException.ThrowIfNull(runnable);

        var rows = new List<CommandRow>();
        // ById repeats the runnable check, which has already passed here, and gives null when the
        // bar has no verb for the id, which leaves Phrase null.
        rows.AddRange(m_definitions.All.Where(definition => runnable.Contains(definition.Id))
            .Select(definition => new CommandRow(definition.Id, definition.Title, definition.Group,
                m_registry.ById(definition.Id, runnable)?.Head)));
        return rows;
    }
}
