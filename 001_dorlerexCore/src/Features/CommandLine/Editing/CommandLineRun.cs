/*
 * Closed set of results from processing a bar outcome: either run the carried invocation, or keep
 * showing the carried picker state.
 */
using dorlerex.Core.Features.CommandLine.Registry;

namespace dorlerex.Core.Features.CommandLine.Editing;

/// <summary>
/// One bar run after the outcome is processed.
/// </summary>
public abstract record CommandLineRun
{
	/// <summary>
	/// Private constructor leaves the two nested records as the only subtypes.
	/// </summary>
	private CommandLineRun()
	{
	}

	/// <summary>
	/// An action the command bar should run.
	/// </summary>
	public sealed record Invoke(CommandInvocation Invocation) : CommandLineRun;

	/// <summary>
	/// Stay on a picker while valid targets are still needed.
	/// </summary>
	public sealed record Stay(CommandBarState State) : CommandLineRun;
}
