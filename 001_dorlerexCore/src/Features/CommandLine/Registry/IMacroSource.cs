/*
 * Same shape as IAliasSource, for macros: a list plus Changed.
 */
namespace dorlerex.Core.Features.CommandLine.Registry;

public interface IMacroSource
{
	/// <summary>Currently defined macros, in no particular order.</summary>
	IReadOnlyList<CommandMacro> All { get; }

	event Action? Changed;
}
