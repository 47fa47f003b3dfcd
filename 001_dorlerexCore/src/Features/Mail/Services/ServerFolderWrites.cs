/*
 * Carries out folder create, rename, move and delete on an IMAP server through a caller-supplied
 * ImapClient, and keeps each folder's subscription in step with its name. Every public method
 * first resolves a parent folder with FolderOrTopAsync. It then looks for the target only among
 * that parent's direct, existing children with ChildAsync, so a folder is never searched for
 * across the whole tree. Rename and move share RenameUnderAsync and RenameHeldAsync, which
 * unsubscribe the old name, rename, and subscribe the new name, in that order. Each server command
 * is awaited before the next is sent. A refused subscribe becomes an InvalidOperationException
 * whose message states what had already happened.
 */
using MailKit;
using MailKit.Net.Imap;

using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Talks to the server about folders: makes, moves and removes them. Answers to what
/// sits under a folder as the reference knows it, or to the top when the reference is
/// taken away.
/// </summary>
/// <remarks>
/// MailKit refuses a second command against the same client, so this keeps none of its
/// own. The service does its bookkeeping between these steps and never while one runs,
/// which is what holds the client free for the next command.
/// </remarks>
public sealed class ServerFolderWrites(ILogger<ServerFolderWrites> logger)
{
	/// <summary>
	/// Used only for notices that do not stop the work: a folder to delete that is already gone, or
	/// an unsubscribe the server refused. Failures that matter are thrown instead.
	/// </summary>
	private readonly ILogger<ServerFolderWrites> m_logger = logger;

	/// <summary>Makes a folder named under another and hands back where it ended up.</summary>
	/// <param name="client">An authenticated client.</param>
	/// <param name="parentServerId">Where the new folder goes, or <see langword="null"/> for the top.</param>
	/// <param name="name">The name of the new folder under its parent.</param>
	/// <param name="cancellationToken">Cancels the call.</param>
	public async Task<string> CreateAsync(ImapClient client, string? parentServerId, string name, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(client);

		// A null parent resolves to the first personal namespace, so a top-level folder is made
		// there.
		var parent = await FolderOrTopAsync(client, parentServerId, cancellationToken);

		// The folder may already be there, for instance when the service retries, so that
		// counts as done rather than as a failure.
		if (await ChildAsync(parent, child => child.Name == name, cancellationToken) is { } held)
		{
			// A folder that is there but not subscribed would not show in the list.
			await SubscribeAsync(held, $"Der Ordner '{held.FullName}' wurde angelegt", cancellationToken);
			// Matching is by leaf name under the resolved parent, so a retry hands back the
			// server's full name for the folder instead of sending a second create.
			return held.FullName;
		}

		// With isMessageFolder set to true, the server is asked for a folder that holds messages.
		// A null result is turned into an exception, so the caller never gets a name it could not
		// look up.
		var made = await parent.CreateAsync(name, isMessageFolder: true, cancellationToken)
			?? throw new InvalidOperationException($"The server made '{name}' and named nothing back.");

		// Left out, the folder is missing from the subscribed folders the list is built from.
		await SubscribeAsync(made, $"Der Ordner '{made.FullName}' wurde angelegt", cancellationToken);

		// The full name comes from the server's folder object, so it carries the server's own
		// hierarchy separator. For example, parent INBOX and name Work may come back as INBOX.Work
		// or INBOX/Work.
		return made.FullName;
	}

	/// <summary>
	/// Gives a folder a new name and keeps its place in the tree, then hands back the full
	/// name it ended with.
	/// </summary>
	/// <remarks>
	/// <paramref name="name"/> holds the leaf only — this service has no hierarchy
	/// separator of its own — so the parent is asked for again rather than passed along.
	/// The folder is looked up by its full name under that parent.
	/// </remarks>
	public async Task<string> RenameAsync(ImapClient client, string serverId, string? parentServerId, string name, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(client);

		var parent = await FolderOrTopAsync(client, parentServerId, cancellationToken);

		// The same folder is passed both as where the folder is searched and as where it goes,
		// which makes this a rename in place. MoveAsync differs only in that second folder.
		return await RenameUnderAsync(client, serverId, parent, parent, name,
			notDone: $"Der Ordner '{serverId}' wurde nicht umbenannt",
			done: renamed => $"Der Ordner '{serverId}' wurde in '{renamed}' umbenannt",
			cancellationToken);
	}

	/// <summary>
	/// Moves a folder under another one by giving it a new full name, and hands back the
	/// full name it ended with.
	/// </summary>
	public async Task<string> MoveAsync(ImapClient client, string serverId, string? parentServerId, string name, string? intoServerId, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(client);

		// The current parent is only where the folder is searched by its full name; serverId must
		// sit directly under it.
		var parent = await FolderOrTopAsync(client, parentServerId, cancellationToken);
		// The destination may also be null, which moves the folder to the top of the first
		// personal namespace.
		var into = await FolderOrTopAsync(client, intoServerId, cancellationToken);

		// notDone and done only shape the messages thrown when a subscribe is refused; both calls
		// take the same path otherwise.
		return await RenameUnderAsync(client, serverId, parent, into, name,
			notDone: $"Der Ordner '{serverId}' wurde nicht verschoben",
			done: moved => $"Der Ordner '{serverId}' wurde nach '{moved}' verschoben",
			cancellationToken);
	}

	/// <summary>
	/// Removes a folder from under another one and from the subscription list.
	/// </summary>
	/// <remarks>
	/// A folder already gone means the ask was carried out, so it answers as done. The
	/// subscription is removed with the folder: a folder that no longer exists leaving a
	/// subscription behind is what each later look at the server then stumbles over.
	/// </remarks>
	public async Task DeleteAsync(ImapClient client, string serverId, string? parentServerId, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(client);

		var parent = await FolderOrTopAsync(client, parentServerId, cancellationToken);
		// The folder is matched by full name among the direct children of the given parent, so a
		// wrong parentServerId makes it look already gone.
		var folder = await ChildAsync(parent, child => child.FullName == serverId, cancellationToken);

		if (folder is not null)
		{
			// Deleting removes the folder but not its subscription, which is handled separately
			// below.
			await folder.DeleteAsync(cancellationToken);
		}
		else
		{
			// Nothing is thrown here, and the subscription cleanup below still runs for the name.
			m_logger.LogInformation("The server no longer holds {Folder}; nothing to delete", serverId);
		}

		// The walk only sees folders still subscribed to, so one that turns up there has to
		// come off the list. The fetched folder knows its own full name; a folder the
		// server no longer named is looked for under every personal namespace instead.
		var subscribed = folder ?? await SubscribedAsync(client, serverId, cancellationToken);

		// Nothing subscribed under the name, or an accepted unsubscribe, ends the work. Only a
		// refused unsubscribe reaches the checks below.
		if (subscribed is null || await TryUnsubscribeAsync(subscribed, cancellationToken))
		{
			return;
		}

		// The folder is gone either way, so a refused unsubscribe is only logged.
		if (await SubscribedAsync(client, serverId, cancellationToken) is not null)
		{
			// The subscription list is read again to tell a refusal that left the name listed
			// apart from one where the server dropped it anyway. Neither case throws.
			m_logger.LogWarning(
				"The server deleted {Folder}, refused to unsubscribe it and still lists it as subscribed",
				serverId);
		}
		else
		{
			m_logger.LogInformation(
				"The server refused to unsubscribe {Folder} and no longer lists it as subscribed",
				serverId);
		}
	}

	private async Task<string> RenameUnderAsync(ImapClient client, string serverId, IMailFolder parent, IMailFolder into,
		string name, string notDone, Func<string, string> done, CancellationToken cancellationToken)
	{
		// The first lookup uses the old full name under its current parent.
		var folder = await ChildAsync(parent, child => child.FullName == serverId, cancellationToken);

		if (folder is not null)
		{
			// Only this branch sends a rename to the server. The fallback below covers retries.
			return await RenameHeldAsync(client, folder, into, name, notDone, done, cancellationToken);
		}

		// A retried rename finds the folder under its new name already; a folder found
		// under neither name is simply gone.
		var renamed = await ChildAsync(into, child => child.Name == name, cancellationToken);

		if (renamed is not null)
		{
			// Subscribing again covers a retry whose earlier attempt renamed the folder but then
			// failed to subscribe the new name.
			await SubscribeAsync(renamed, done(renamed.FullName), cancellationToken);
			return renamed.FullName;
		}

		// Neither the old full name under the parent nor the new leaf under the destination
		// exists, so the caller gets FolderNotFoundException.
		throw new FolderNotFoundException(serverId);
	}

	private async Task<string> RenameHeldAsync(ImapClient client, IMailFolder folder, IMailFolder into,
		string name, string notDone, Func<string, string> done, CancellationToken cancellationToken)
	{
		// Kept as the old name for the check on the old subscription after the rename. The new
		// name is read from folder.FullName once the rename is done.
		var serverId = folder.FullName;

		// Subfolders are renamed along with the folder, but their subscriptions keep the old names.
		var nested = new List<(IMailFolder Folder, string FullName)>();
		foreach (var ns in client.PersonalNamespaces)
		{
			var listed = await client.GetFoldersAsync(ns, true, cancellationToken);
			nested.AddRange(listed
				.Where(child => child.FullName.StartsWith(serverId + folder.DirectorySeparator, StringComparison.Ordinal))
				.Select(child => (child, child.FullName)));
		}

		// The old name comes off the list first. A refusal is not an error here; whether the
		// old name stays listed is checked afterwards.
		var refused = !await TryUnsubscribeAsync(folder, cancellationToken);
		foreach (var child in nested)
		{
			await TryUnsubscribeAsync(child.Folder, cancellationToken);
		}

		try
		{
			// RenameAsync takes a destination folder and a leaf name, so this one call covers both
			// a rename in place and a move.
			await folder.RenameAsync(into, name, cancellationToken);
		}
		catch (ImapCommandException)
		{
			// The rename failed, so the folder goes back on the list, or it vanishes from
			// the list until the next walk.
			await SubscribeAsync(folder, notDone, cancellationToken);
			foreach (var child in nested)
			{
				await SubscribeAsync(child.Folder, notDone, cancellationToken);
			}
			// The original server error is rethrown. If the subscribe in this catch fails too, its
			// InvalidOperationException propagates in its place.
			throw;
		}

		// The message is built from the name after the rename. It is used both for a refused
		// subscribe and for the leftover-subscription error below.
		var said = done(folder.FullName);

		// If this subscribe is refused, the folder is already renamed, and the thrown message says
		// so.
		await SubscribeAsync(folder, said, cancellationToken);
		foreach (var child in nested)
		{
			var moved = await client.GetFolderAsync(folder.FullName + child.FullName[serverId.Length..], cancellationToken);
			await SubscribeAsync(moved, said, cancellationToken);
		}

		// Where unsubscribing was refused, the old name may still be on the list.
		if (refused && await SubscribedAsync(client, serverId, cancellationToken) is not null)
		{
			// Said out loud rather than left to a quiet notice: the folder may still appear
			// under its old name until the next refresh manages to unsubscribe it.
			throw new InvalidOperationException($"{said}, aber der alte Name blieb abonniert und erscheint womöglich weiter in der Liste.");
		}

		// A refused unsubscribe whose old name the server no longer lists is only logged, not
		// thrown.
		if (refused)
		{
			m_logger.LogInformation(
				"The server refused to unsubscribe {Folder} and no longer lists it as subscribed",
				serverId);
		}

		// The server decides the full name, down to the separator it takes.
		return folder.FullName;
	}

	/// <summary>Looks a folder up by its full name; <see langword="null"/> means the top.</summary>
	private static Task<IMailFolder> FolderOrTopAsync(ImapClient client, string? serverId, CancellationToken cancellationToken)
	{
		// An absent reference maps to the first personal namespace.
		return client.GetFolderAsync(serverId ?? client.PersonalNamespaces[0].Path, cancellationToken);
	}

	/// <summary>Finds a folder's direct child that <paramref name="matches"/>.</summary>
	private static async Task<IMailFolder?> ChildAsync(IMailFolder parent, Func<IMailFolder, bool> matches, CancellationToken cancellationToken)
	{
		// With subscribedOnly set to false, every direct child is listed, whether subscribed or
		// not.
		var children = await parent.GetSubfoldersAsync(false, cancellationToken);
		// Children whose Exists is false are skipped, so a hierarchy placeholder never counts as
		// an existing folder.
		return children.FirstOrDefault(child => child.Exists && matches(child));
	}

	/// <summary>
	/// Puts a folder on the subscription list, with whatever was done so far in the notice
	/// that the attempt went wrong, so it tells what did land and what did not.
	/// </summary>
	private static async Task SubscribeAsync(IMailFolder folder, string done, CancellationToken cancellationToken)
	{
		try
		{
			// Only a server refusal (ImapCommandException) is wrapped below. Connection errors and
			// cancellation pass through unchanged.
			await folder.SubscribeAsync(cancellationToken);
		}
		catch (ImapCommandException exception)
		{
			throw new InvalidOperationException(
				$"{done}, aber nicht abonniert und erscheint deshalb womöglich nicht in der Liste.",
				exception);
		}
	}

	/// <summary>Takes a folder off the subscription list, and says so when it is refused.</summary>
	private static async Task<bool> TryUnsubscribeAsync(IMailFolder folder, CancellationToken cancellationToken)
	{
		try
		{
			await folder.UnsubscribeAsync(cancellationToken);
			return true;
		}
		catch (ImapCommandException)
		{
			// False means only that the server refused. Any other exception still propagates to
			// the caller.
			return false;
		}
	}

	/// <summary>
	/// Finds a folder by its full name anywhere in the subscription list, whatever the
	/// server decided after it was last fetched.
	/// </summary>
	/// <remarks>
	/// Every personal namespace is asked for its subscribed folders and the matches are
	/// compared by full name.
	/// </remarks>
	private static async Task<IMailFolder?> SubscribedAsync(ImapClient client, string serverId, CancellationToken cancellationToken)
	{
		foreach (var ns in client.PersonalNamespaces)
		{
			// With subscribedOnly set to true, only subscribed folders are listed. The first
			// namespace that holds a full-name match wins.
			var subscribed = await client.GetFoldersAsync(ns, true, cancellationToken);
			if (subscribed.FirstOrDefault(folder => folder.FullName == serverId) is { } folder)
			{
				return folder;
			}
		}

		// Null means no personal namespace lists the name as subscribed, and callers treat it that
		// way.
		return null;
	}
}
