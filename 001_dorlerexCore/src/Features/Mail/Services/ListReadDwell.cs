/*
 * Tracks which message of which list is open and drives ReadDwell so that the message's unread
 * placements are flagged Seen once the dwell elapses. All state sits behind one lock. Every open,
 * mark and leave bumps m_turn, and ShownAsync takes a turn before its database read and compares
 * it afterwards to drop stale looks. m_ownMark stops a dwell for a message already marked read,
 * and m_readable keeps a Readable call that arrived while a look was still reading.
 */
using dorlerex.Shared.Data;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The read dwell of the message open in a message list: once the message has been
/// shown long enough, its unread rows are marked read.
/// <para>
/// Turn tokens keep a look whose unread rows arrive late from starting a dwell for
/// a message that was left or marked meanwhile.
/// </para>
/// </summary>
public sealed class ListReadDwell(MailListSessions lists, MailQueueWriter writes, ReadDwell dwell)
{
	private readonly Lock m_gate = new();
	private int m_turn;
	/// <summary>
	/// Null when no message is open; Opened, ShownAsync, Marked and Readable compare list id and
	/// key against it.
	/// </summary>
	private (int ListId, string Key)? m_open;
	private bool m_readable;
	private bool m_ownMark;

	/// <summary>
	/// A message of a list was opened: the dwell of the previous one ends.
	/// </summary>
	/// <returns>Whether a dwell ended here.</returns>
	public bool Opened(int listId, string key)
	{
		using var _ = m_gate.EnterScope();
		return OpenLocked(listId, key);
	}

	/// <summary>
	/// The message was shown; its unread rows are marked read when the dwell elapses.
	/// </summary>
	public async Task<bool> ShownAsync(int listId, string key, CancellationToken cancellationToken = default)
	{
		int turn;
		using (m_gate.EnterScope())
		{
			// Another message or another list: the message opens.
			if (m_open is not { } open || open.ListId != listId || open.Key != key) OpenLocked(listId, key);
			// The same message shown again: its running dwell restarts from this look.
			else
			{
				// Ending the running dwell and clearing readability lets this look start a fresh
				// dwell, while m_ownMark is kept.
				dwell.Left();
				m_readable = false;
			}
			// The turn is taken after the open or restart, so any later open, mark or leave makes
			// it stale.
			turn = ++m_turn;
			// The message was already marked read: nothing to dwell on.
			if (m_ownMark) return false;
		}
		// Read outside the lock, so other calls can change the state meanwhile; the turn check
		// below catches that.
		IReadOnlyList<int> unread = await lists.Get(listId).UnreadPlacementsAsync(key, cancellationToken);
		if (unread.Count == 0) return false;
		using var _ = m_gate.EnterScope();
		// A look that outlived its turn must not start a dwell.
		if (m_turn != turn || m_ownMark) return false;
		// The callback flags exactly the placements this look read.
		dwell.Shown(() => writes.FlagAsync(unread, MailMessageFlags.Seen, true));
		// The message became readable before the look finished.
		if (m_readable) dwell.Readable();
		return true;
	}

	/// <summary>
	/// The open message itself was just marked read: the dwell has done its job and
	/// must not mark the rows again when it elapses.
	/// </summary>
	/// <returns>Whether a dwell was running on exactly this message.</returns>
	public bool Marked(int listId, IReadOnlyList<string> keys)
	{
		using (m_gate.EnterScope())
		{
			// Another message or another list is no answer to this one.
			if (m_open is not { } open || open.ListId != listId || !keys.Contains(open.Key)) return false;
			m_ownMark = true;
			// Bumping the turn makes a look still reading unread rows give up instead of starting
			// a dwell.
			++m_turn;
			dwell.Left();
			return true;
		}
	}

	/// <summary>
	/// The open message became readable while the dwell runs.
	/// </summary>
	/// <returns>Whether the message is still the open one.</returns>
	public bool Readable(int listId, string key)
	{
		using var _ = m_gate.EnterScope();
		// A message that was left meanwhile starts no grace.
		if (m_open is not { } open || open.ListId != listId || open.Key != key) return false;
		m_readable = true;
		dwell.Readable();
		return true;
	}

	/// <summary>
	/// The open list was left: the dwell ends and no message is open.
	/// </summary>
	/// <returns>Whether a dwell ended here.</returns>
	public bool Left()
	{
		using var _ = m_gate.EnterScope();
		++m_turn;
		m_open = null;
		m_readable = false;
		m_ownMark = false;
		return dwell.Left();
	}

	/// <summary>
	/// A new open message ends the dwell of the one that was left.
	/// </summary>
	private bool OpenLocked(int listId, string key)
	{
		// Callers hold m_gate; the previous message's dwell ends before the new one replaces it,
		// and its flags reset.
		bool ended = dwell.Left();
		m_open = (listId, key);
		m_readable = false;
		m_ownMark = false;
		++m_turn;
		return ended;
	}
}
