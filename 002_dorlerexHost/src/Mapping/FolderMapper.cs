/*
 * Turns Core's folder catalog entries into wire folder summaries. Real folders, unified mailboxes
 * and the outbox each get their own summary shape, and each carries the list source that opening
 * it would ask for. SourceOf turns a Core list scope into such a source, and ListMapper.ToScope
 * reads a source back into a scope, so the two must stay in step.
 */
namespace dorlerex.Host.Mapping;

using System.Diagnostics;

using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;

using Service = dorlerex.Core.Features.Mail.Services;

/// Maps Core's folder shapes onto the wire's
public static class FolderMapper
{
	/// One real folder of the catalog.
	public static FolderSummary.Folder ToSummary(this MailFolderInfo folder)
	{
		// The source comes from the folder's own scope, so a folder whose scope is an account or
		// unified scope lists from that rather than from its folder id.
		return new FolderSummary.Folder(
			folder.FolderId,
			folder.AccountId,
			WireNames.Of(folder.Role),
			folder.Name,
			folder.ServerId,
			folder.ParentServerId,
			folder.Label,
			folder.Badge,
			folder.Unread,
			folder.Total,
			folder.MayChange,
			SourceOf(folder.Scope));
	}

	/// One unified mailbox.
	public static FolderSummary.Unified ToSummary(this UnifiedFolderEntry unified)
	{
		ArgumentNullException.ThrowIfNull(unified);

		// The role's wire name is computed once and used both as the summary's role and in its
		// unified source, so the two always agree.
		var role = WireNames.Of(unified.Role);
		return new FolderSummary.Unified(role, unified.Label, unified.Badge, new ListSource.Unified(role));
	}

	/// The outbox.
	public static FolderSummary.Outbox ToSummary(this OutboxFolderEntry outbox, int? accountId)
	{
		ArgumentNullException.ThrowIfNull(outbox);
		// The account is not taken from the outbox entry; the caller supplies it, and it may be
		// null.
		return new FolderSummary.Outbox(outbox.Label, outbox.Badge, new ListSource.Outbox(accountId));
	}

	/// Core's list scope, as the source it lists from.
	public static ListSource SourceOf(MailListScope scope)
	{
		// An account scope must carry an account id, and one without it throws rather than giving
		// a source with no account. Any scope kind not matched here throws too.
		return scope switch
		{
			MailListScope.Folder folder => new ListSource.Folder(folder.FolderId),
			MailListScope.Account account => account.AccountId is int accountId
				? new ListSource.Account(accountId, WireNames.Of(account.Role))
				: throw new UnreachableException("An account scope without its account"),
			MailListScope.Unified unified => new ListSource.Unified(WireNames.Of(unified.Role)),
			_ => throw new UnreachableException($"Unknown list scope {scope}")
		};
	}
}
