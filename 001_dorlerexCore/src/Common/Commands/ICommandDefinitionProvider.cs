/*
 * One method hands over a provider's definitions as a sequence.
 */
namespace dorlerex.Core.Common.Commands;

/// <summary>
/// A plugin's contribution to the application's command set.
/// </summary>
public interface ICommandDefinitionProvider
{
	IEnumerable<CommandDefinition> GetDefinitions();
}
