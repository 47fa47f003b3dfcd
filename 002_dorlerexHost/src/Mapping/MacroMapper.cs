/*
 * Turns saved command macros into wire rows and Core's macro edit results into wire answers. The
 * sorted list and the Saved answer both build their rows through ToRow.
 */
namespace dorlerex.Host.Mapping;

using System.Diagnostics;

using dorlerex.Core.Features.CommandLine.Registry;
using dorlerex.Host.Contract;

using Service = dorlerex.Core.Features.CommandLine.Registry;

/// Maps Core's macro shapes onto the wire's
public static class MacroMapper
{
	/// The macro list, as the wire tells it: sorted by key, in a culture-bound order.
	public static IReadOnlyList<MacroRowView> ToRows(IReadOnlyList<CommandMacro> macros)
	{
		ArgumentNullException.ThrowIfNull(macros);

		var rows = new List<MacroRowView>();
		// Sorting uses the current culture, so the same macros can come out in a different order
		// under another culture. Macros with equal words keep their input order, because OrderBy
		// is stable.
		rows.AddRange(macros.OrderBy(macro => macro.Word, StringComparer.CurrentCulture).Select(ToRow));

		return new BuildingList<MacroRowView>(rows);
	}

	/// One macro, as the wire tells it.
	public static MacroRowView ToRow(CommandMacro macro)
	{
		ArgumentNullException.ThrowIfNull(macro);

		return new MacroRowView(macro.Id, macro.Word, macro.Text);
	}

	/// Core's answer to a macro write, as the wire tells it.
	public static MacroEditAnswer ToAnswer(MacroEdit edit)
	{
		ArgumentNullException.ThrowIfNull(edit);

		// Saved carries the stored macro back as a row, Removed carries nothing, and Refused
		// passes Core's message on. Any other edit kind throws.
		return edit switch
		{
			MacroEdit.Saved saved => new MacroEditAnswer.Saved(ToRow(saved.Macro)),
			MacroEdit.Removed => new MacroEditAnswer.Removed(),
			MacroEdit.Refused refused => new MacroEditAnswer.Refused(refused.Message),
			_ => throw new UnreachableException($"Unknown macro edit {edit}")
		};
	}
}
