using System.Collections.Immutable;
using System.Linq;
using dorlerex.Core.Features.CommandLine.Document;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// A recorded macro: the word and the command line it stands for, free of
/// storage.
/// </summary>
public sealed record CommandMacro(int Id, string Word, ImmutableList<CommandSegment> Segments)
{
	/// <summary>
	/// The command the line runs, the verb's argument.
	/// </summary>
	public string CommandId => Segments.FirstOrDefault(segment => segment.Kind == CommandSegmentKind.Verb)?.Argument ?? "";

	/// <summary>
	/// The line as it was typed, parts joined by a single space.
	/// </summary>
	public string Text => string.Join(" ", Segments.Select(segment => segment.Display));
}
