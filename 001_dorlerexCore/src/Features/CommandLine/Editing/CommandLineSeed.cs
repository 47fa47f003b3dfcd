/*
 * Closed set of readings of the command line's first token: raw text while typing, a resolved
 * command carrying its keys and the values chosen so far, or a noun.
 */
using dorlerex.Core.Common.Commands;

namespace dorlerex.Core.Features.CommandLine.Editing;

/// <summary>
/// A first token that may be a command id, noun, or text run during parse.
/// </summary>
public abstract record CommandLineSeed
{
	/// <summary>
	/// Private constructor leaves the three nested records as the only subtypes.
	/// </summary>
	private CommandLineSeed()
	{
	}

	/// <summary>
	/// A first token that is still text while the user is typing.
	/// </summary>
	public sealed record Text(string Value) : CommandLineSeed;

	/// <summary>
	/// A head like <c>verb.move</c>.
	/// </summary>
	public sealed record Command(
		string CommandId,
		IReadOnlyList<string> Keys,
		IReadOnlyList<CommandBarValue> Chosen) : CommandLineSeed;

	/// <summary>
	/// A noun token that may pick a command on Enter.
	/// </summary>
	public sealed record Object(string Noun) : CommandLineSeed;
}
