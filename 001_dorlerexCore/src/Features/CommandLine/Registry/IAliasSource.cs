/*
 * Exposes the current aliases and a Changed event for listeners.
 */
namespace dorlerex.Core.Features.CommandLine.Registry;

public interface IAliasSource
{
	/// <summary>Currently defined aliases, in no particular order.</summary>
	IReadOnlyList<CommandAlias> All { get; }

	event Action? Changed;
}
