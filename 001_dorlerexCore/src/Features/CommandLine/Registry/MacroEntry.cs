/*
 * Pairs a recorded macro with its command so completions can offer the macro's word and typed
 * line, filtered by a case-insensitive prefix on the word.
 */
using System;
using dorlerex.Core.Features.CommandLine.Document;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// A recorded macro paired with the command it runs, the entry the
/// macro-based completions offer.
/// </summary>
public sealed record MacroEntry(CommandMacro Macro, CommandEntry Command)
{
	/// <summary>
	/// The word the line begins with.
	/// </summary>
	public string Word => Macro.Word;

	/// <summary>
	/// The line as it was typed.
	/// </summary>
	public string Line => Macro.Text;

	/// <summary>
	/// Whether the word starts with the prefix, ignoring case; an empty
	/// prefix matches everything.
	/// </summary>
	public bool Matches(string prefix)
	{
		// The empty check short-circuits; otherwise prefix "AR" matches word "archive".
		return prefix.Length == 0 || Word.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
	}
}
