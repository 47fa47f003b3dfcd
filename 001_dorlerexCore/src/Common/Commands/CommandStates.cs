/*
 * Filters the shared command definitions by the caller's set of runnable keys and turns each one
 * left into a state for a single context. Because the query walks the definitions rather than the
 * set, the output always follows the definitions' own order.
 */
namespace dorlerex.Core.Common.Commands;

/// <summary>The states of the <see cref="CommandDefinitions.All">commands</see> that can
/// run, for one <see cref="CommandContext">context</see>.
/// A command that can run is enabled when it is <see cref="CommandDefinition.Applies">suited</see>
/// to the context; one the caller says cannot run right now is left out. Keyed in
/// <see cref="CommandIds">command keys</see>, never in a concrete command.
/// The <see cref="CommandDefinition">rules</see> decide, the caller supplies the running
/// test.</summary>
/// <param name="definitions">The command definitions whose states this is.</param>
public sealed class CommandStates(CommandDefinitions definitions)
{
    private readonly CommandDefinitions m_definitions = definitions;

    /// <summary>The <see cref="CommandState">state of each runnable command</see> for a
    /// context, in <see cref="CommandDefinitions.All">definition order</see>.</summary>
    /// <param name="context">What every command is shown in.</param>
    /// <param name="runnable">The keys of the commands that could run now.</param>
    public IReadOnlyList<CommandState> Of(
        CommandContext context,
        IReadOnlySet<string> runnable)
    {
        List<CommandState> states = [];

        // A definition whose key is absent from runnable gives no entry at all rather than a
        // disabled one, so an empty set gives an empty list. Both Applies and TitleIn are asked of
        // the same context, which makes the enabled flag and the title agree.
        states.AddRange(
            from definition in m_definitions.All
            where runnable.Contains(definition.Id)
            select new CommandState(
                definition.Id,
                definition.Applies(context),
                definition.TitleIn(context)));

        return [.. states];
    }
}
