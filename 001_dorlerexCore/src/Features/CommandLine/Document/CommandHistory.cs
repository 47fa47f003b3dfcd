/*
 * Keeps up to 50 submitted lines in a list, newest first. Add inserts at the front and trims the
 * tail, and At counts steps back from the newest, which is how Recall's position indexes it.
 */
using System.Collections.Generic;

namespace dorlerex.Core.Features.CommandLine.Document;

/// <summary>
/// Every command line the user submitted, most recent first.
/// </summary>
public sealed class CommandHistory
{
	/// <summary>How many lines are kept.</summary>
	private const int Depth = 50;

	public int Count => this.m_lines.Count;

	/// <summary>The line <paramref name="index"/> steps back — 0 the most recent — or null past the end.</summary>
	public CommandLine? At(int index) => index >= 0 && index < this.m_lines.Count ? this.m_lines[index] : null;

	/// <summary>
	/// Remembers a line the user submitted. An empty line is not kept, and submitting the
	/// line that is already on top adds nothing — Up would hand the same line back twice.
	/// </summary>
	public void Add(CommandLine line)
	{
		// Empty lines are never stored.
		if(line.IsEmpty)
		{
			return;
		}

		// Only the top entry is compared, by its text, so older duplicates remain.
		if(this.m_lines.Count > 0 && this.m_lines[0].ToText() == line.ToText())
		{
			return;
		}

		this.m_lines.Insert(0, line);

		// The 51st insert drops the oldest line, so the count never goes above 50.
		if(this.m_lines.Count > CommandHistory.Depth)
		{
			this.m_lines.RemoveRange(CommandHistory.Depth, this.m_lines.Count - CommandHistory.Depth);
		}
	}

	private readonly List<CommandLine> m_lines = new();
}
