/*
 * Builds one registry keyed by command ID from every provider's definitions when it is
 * constructed, then serves lookups and enumeration from it. IDs compare ordinally, so IDs that
 * differ only in case are different commands.
 */
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Commands;

/// <summary>
/// Every registered command, collected from the definition providers. A second command with a known ID is logged and
/// does not replace the first one.
/// </summary>
public sealed class CommandDefinitions
{
	/// <summary>Every command, in registration order.</summary>
	public IReadOnlyCollection<CommandDefinition> All => m_byId.Values;

	private readonly Dictionary<string, CommandDefinition> m_byId = new(StringComparer.Ordinal);

	public CommandDefinitions(IEnumerable<ICommandDefinitionProvider> providers, ILogger<CommandDefinitions> logger)
	{
		foreach (CommandDefinition definition in providers.SelectMany(provider => provider.GetDefinitions()))
		{
			// TryAdd keeps the first definition for an ID, so provider order decides which
			// duplicate wins.
			if (!m_byId.TryAdd(definition.Id, definition))
				logger.LogError("Duplicate command definition {CommandId}; the later one is ignored", definition.Id);
		}
		logger.LogInformation("Defined {Count} command(s)", m_byId.Count);
	}

	/// <summary>The command with that ID, null when there is none.</summary>
	public CommandDefinition? Find(string commandId) => m_byId.TryGetValue(commandId, out CommandDefinition? definition) ? definition : null;
}
