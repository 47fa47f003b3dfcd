/*
 * Builds the wire's message-list messages from Core's list sessions: the answers to opening a
 * list, drawing back older mail and searching the server, and the pushed batches of changes. Every
 * answer carries a ListState made by ToState, so counts and the has-more flag read the same
 * everywhere. Changes are mapped one by one through ToChange and ToRow, which branch on Core's
 * change and row kinds. ToScope works the other way, turning a source the client asks for into
 * Core's scope.
 */
namespace dorlerex.Host.Mapping;

using System.Diagnostics;

using dorlerex.Core.Features.Mail;
using dorlerex.Core.Features.Mail.Search;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Core.Common.Lists;
using dorlerex.Core.Common.Notifications;
using dorlerex.Host.Contract;

using Service = dorlerex.Core.Features.Mail.Services;
using MF = dorlerex.Core.Features.Mail;
using Lists = dorlerex.Core.Common.Lists;

/// Maps Core's list shapes onto the wire's
public static class ListMapper
{
	/// A list's own shape, as the wire tells it.
	/// <remarks>Also the answer to an open or a draw-back - the shapes have one shape.</remarks>
	public static ListState ToState(int listId, MailListState state)
	{
		// Only the total, its count noun and the has-more flag cross the wire. The list id comes
		// from the caller, not from the state.
		ArgumentNullException.ThrowIfNull(state);
		return new ListState(listId, state.Total, state.CountNoun, state.HasMore);
	}

	/// The answer a list gets on opening.
	/// <param name="list">The list opened.</param>
	/// <param name="state">Its state, at the answer.</param>
	/// <param name="searchLine">The filter line re-written with the search add-on, or null when there is none.</param>
	public static ListOpenAnswer.Opened ToOpened(MailListSession list, MailListState state, string? searchLine = null)
	{
		ArgumentNullException.ThrowIfNull(list);
		ArgumentNullException.ThrowIfNull(state);

		var openState = ToState(list.Id, state);
		var title = list.Title;
		var filters = new List<ListFilter>();
		// Every MailFilter member is offered, in enum order, each with its wire name and label, so
		// the filter list is the same whichever list is opened.
		filters.AddRange(Enum.GetValues<MailFilter>().Select(filter => new ListFilter(WireNames.Of(filter), MailFilterLabels.Label(filter))));
		var indicator = "Ältere Nachrichten werden geholt...";
		// The search parts are present only when a search line is given. In that case the server
		// search row starts idle with zero found and the searching text is set; without a search
		// line all three stay null.
		var search = searchLine is null
			? null
			: MailSearchWords.ServerRow(MailServerSearchState.Offered, 0);
		var searching = searchLine is null ? null : "Auf dem Server wird gesucht...";

		return new ListOpenAnswer.Opened(openState, title, new BuildingList<ListFilter>(filters), indicator, searchLine, search, searching);
	}

	/// An answer to a server search.
	public static ServerSearchAnswer ToServerAnswer(int listId, MailServerSearchAnswer answer)
	{
		ArgumentNullException.ThrowIfNull(answer);

		var state = WireNames.Of(answer.State);
		var found = answer.Found;
		var text = answer.Text;
		// An error becomes a quoted failure text built from a fixed lead and the problem's
		// message. Without an error it stays null.
		var error = answer.Error is { } problem ? FailureText.Quoting("Die Suche auf dem Server ist fehlgeschlagen", problem.Message) : null;

		// The list state comes from the answer itself, so a search answer also reports the list's
		// new count.
		return new ServerSearchAnswer(state, found, text, error, ToState(listId, answer.List));
	}
	/// An answer to a draw-back.
	public static ListMoreAnswer ToMore(MailListSession list, MailListMore more)
	{
		ArgumentNullException.ThrowIfNull(list);
		ArgumentNullException.ThrowIfNull(more);

		var state = ToState(list.Id, more.State);
		// The hint is set only when the draw-back found nothing, and it is worded from the list's
		// title.
		var hint = more.FoundNothing ? MailListWords.NoOlder(list.Title) : null;

		return new ListMoreAnswer(state, hint);
	}

	/// A push of a list change.
	public static ListsChanged ToChanged(MailListUpdate update)
	{
		ArgumentNullException.ThrowIfNull(update);

		var listId = update.ListId;
		var changes = new List<ListChange>();
		// Changes keep the batch's order, and their indexes are passed on unchanged.
		changes.AddRange(update.Batch.Select(ToChange));

		// Unlike the answers, the push lays out the state's fields one by one instead of wrapping
		// them in a ListState.
		return new ListsChanged(listId, new BuildingList<ListChange>(changes), update.State.Total, update.State.CountNoun, update.State.HasMore);
	}

	/// One picture change.
	public static ListChange ToChange(Lists.ListChange<MF.Services.MailListRow> change)
	{
		ArgumentNullException.ThrowIfNull(change);

		// Reset and Insert map whole batches of rows through ToRows, Set maps a single row, and
		// Remove carries only an index and a count. Any other change kind throws.
		return change switch
		{
			Lists.ListChange<MF.Services.MailListRow>.Reset reset => new ListChange.Reset(ToRows(reset.Rows)),
			Lists.ListChange<MF.Services.MailListRow>.Insert insert => new ListChange.Insert(insert.Index, ToRows(insert.Rows)),
			Lists.ListChange<MF.Services.MailListRow>.Set set => new ListChange.Set(set.Index, ToRow(set.Row)),
			Lists.ListChange<MF.Services.MailListRow>.Remove remove => new ListChange.Remove(remove.Index, remove.Count),
			_ => throw new UnreachableException($"Unknown list change {change}")
		};
	}
	/// One row.
	public static ListRow ToRow(MF.Services.MailListRow row)
	{
		ArgumentNullException.ThrowIfNull(row);

		// Headings copy their key and text, and each other row kind goes to its own builder. An
		// unknown row kind throws.
		return row switch
		{
			MF.Services.MailListRow.Heading heading => new ListRow.Heading(heading.Key, heading.Text),
			MF.Services.MailListRow.Conversation conversation => ToConversation(conversation),
			MF.Services.MailListRow.Message message => ToMessage(message),
			MF.Services.MailListRow.LocalDraft draft => ToLocalDraft(draft),
			_ => throw new UnreachableException($"Unknown list row {row}")
		};
	}

	/// The scope a source asks for, against the account's folders.
	public static MailListScope ToScope(ListSource source, IEnumerable<MailFolderInfo> folders)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(folders);

		// Search and outbox sources have no Core scope and throw. A folder source is looked up by
		// id among the given folders and takes that folder's own scope, and a missing id throws.
		// Account and unified sources parse their role name through WireNames.Read.
		return source switch
		{
			ListSource.Search => throw new ArgumentException("A search names no scope; its query does.", nameof(source)),
			ListSource.Outbox => throw new ArgumentException("The outbox names no scope; its sends are no folder's.", nameof(source)),
			ListSource.Folder folder => (folders.FirstOrDefault(f => f.FolderId == folder.FolderId)
				?? throw new ArgumentException($"Folder {folder.FolderId} does not exist.", nameof(source))).Scope,
			ListSource.Account account => new MailListScope.Account(account.AccountId, WireNames.Read<MailFolderRole>(account.Role, "role")),
			ListSource.Unified unified => new MailListScope.Unified(WireNames.Read<MailFolderRole>(unified.Role, "role")),
			_ => throw new UnreachableException($"Unknown list source {source}")
		};
	}

	/// Rows, as the wire tells them.
	private static IReadOnlyList<ListRow> ToRows(IEnumerable<MF.Services.MailListRow> rows)
	{
		var mapped = new List<ListRow>();
		mapped.AddRange(rows.Select(ToRow));

		return new BuildingList<ListRow>(mapped);
	}

	/// A conversation row.
	private static ListRow.Conversation ToConversation(Service.MailListRow.Conversation row)
	{
		var face = row.Face;
		// The message count and the open flag come from the row itself; everything else comes from
		// its face.
		return new ListRow.Conversation(
			row.Key,
			face.ThreadId,
			face.PlacementId,
			face.AccountId,
			face.FolderId,
			face.Identity,
			face.SenderHeaders,
			face.Initials,
			face.Hue,
			face.Subject,
			face.Preview,
			face.Time,
			row.Count,
			face.Unread,
			face.Flagged,
			face.HasAttachments,
			face.IsDraft,
			face.FolderLabel,
			row.Open,
			ToTop(face.Top));
	}

	/// A child row.
	private static ListRow.Message ToMessage(Service.MailListRow.Message row)
	{
		var face = row.Face;
		// A child row takes its child marker from the row and carries no count, unlike a
		// conversation row.
		return new ListRow.Message(
			row.Key,
			face.ThreadId,
			face.PlacementId,
			face.AccountId,
			face.FolderId,
			face.Identity,
			face.SenderHeaders,
			face.Initials,
			face.Hue,
			face.Subject,
			face.Preview,
			face.Time,
			face.Unread,
			face.Flagged,
			face.HasAttachments,
			face.IsDraft,
			face.FolderLabel,
			row.Child,
			ToTop(face.Top));
	}

	/// The card atop a conversation's expansion.
	private static Contract.ConversationTopFace ToTop(Service.ConversationTopFace top)
	{
		return new Contract.ConversationTopFace(
			top.Subject,
			top.CountText,
			top.Card.SenderName,
			top.Card.Initials,
			top.Card.Hue,
			top.Card.Unread,
			top.Card.IsDraft);
	}

	/// A pending send.
	private static ListRow.LocalDraft ToLocalDraft(Service.MailListRow.LocalDraft row)
	{
		var face = row.Face;
		// ComposeMapper turns the draft id into its wire form, and the status passes on unchanged.
		return new ListRow.LocalDraft(
			row.Key,
			ComposeMapper.ToWireId(face.DraftId),
			face.AccountId,
			face.Identity,
			face.Initials,
			face.Hue,
			face.Subject,
			face.Preview,
			face.Time,
			face.HasAttachments,
			face.Status);
	}
}
