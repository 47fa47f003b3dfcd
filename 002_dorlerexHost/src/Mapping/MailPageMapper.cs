/*
 * Turns a Core mail page into a wire answer made of rows, with each entry's flags spelled out as
 * wire names. It also reads a command's inputs, a held row and a filter name, back into Core's
 * shapes.
 */
namespace dorlerex.Host.Mapping;

using dorlerex.Core.Features.Mail;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using dorlerex.Shared.Data;

using Service = dorlerex.Core.Features.Mail.Services;

/// Maps Core's mail page onto the wire's <see cref="MailPageAnswer"/>.
public static class MailPageMapper
{
	/// Core's page, as the wire tells it.
	public static MailPageAnswer ToAnswer(MailPage page)
	{
		var rows = new List<MailRow>();
		rows.AddRange(page.Entries.Select(ToRow));
		// The total, the has-more flag and the fetch-older-first flag pass on unchanged.
		return new MailPageAnswer(new BuildingList<MailRow>(rows), page.Total, page.HasMore, page.FetchOlderFirst);
	}
	/// Core's entry, as the wire tells it.
	public static MailRow ToRow(MailListEntry entry) => new(
		entry.ThreadId,
		entry.PlacementId,
		entry.MessageId,
		entry.AccountId,
		entry.FolderId,
		entry.SenderName,
		entry.From,
		entry.Subject,
		entry.PreviewText,
		entry.Date,
		entry.HasAttachments,
		ToFlags(entry.Flags),
		entry.IsOutgoing,
		entry.IsDraft);

	/// The flags a row carries, as the wire's names
	public static IReadOnlyList<string> ToFlags(MailMessageFlags flags)
	{
		var names = new List<string>();
		// Each enum member set in the value becomes one wire name, in enum order. None is skipped
		// because HasFlag(None) is always true. For example, a value with two flags set gives two
		// names, and an empty value gives an empty list.
		names.AddRange(Enum.GetValues<MailMessageFlags>().Where(flag => flag != MailMessageFlags.None && flags.HasFlag(flag)).Select(WireNames.Of));

		return new BuildingList<string>(names);
	}

	/// The membership a command names, in Core's shape - null when none was given.
	public static MailHeldRow? ToHeldRow(MailHeld? held) =>
		held is null ? null : new MailHeldRow(held.PlacementId, held.ThreadId);

	/// The mailbox a command names.
	public static MailFilter ToFilter(string? name)
	{
		// No name is no filter, All; any other name is left to WireNames.Read, which is told that
		// it is reading a filter.
		return name is null ? MailFilter.All : WireNames.Read<MailFilter>(name, "filter");
	}
}
