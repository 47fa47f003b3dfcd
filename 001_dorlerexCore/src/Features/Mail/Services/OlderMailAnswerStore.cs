/*
 * Keeps a lock-guarded, in-memory record of "nothing older" answers, keyed by folder and filter,
 * so the caller can tell whether the bottom of a box is still the same one the server already
 * answered for.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Remembers, per folder and filter, that the server answered "nothing older" for a
/// given UID validity and oldest UID, so that the same unchanged bottom of the box is
/// not asked about again.
/// </summary>
public sealed class OlderMailAnswerStore
{
	private readonly Lock m_lock = new();
	private readonly Dictionary<(int Folder, MailFilter Filter), (long UidValidity, long? OldestUid)> m_answered = new();

	public void RecordNothingOlder(int folderId, MailFilter filter, long uidValidity, long? oldestUid)
	{
		using (m_lock.EnterScope())
			m_answered[(folderId, filter)] = (uidValidity, oldestUid);
	}

	/// <summary>
	/// Settled only when both stored values match exactly; a new UID validity or a different oldest
	/// UID means asking again, and a null oldest UID matches only a stored null.
	/// </summary>
	public bool IsSettled(int folderId, MailFilter filter, long uidValidity, long? oldestUid)
	{
		using (m_lock.EnterScope())
			return m_answered.TryGetValue((folderId, filter), out (long UidValidity, long? OldestUid) answered)
				&& answered.UidValidity == uidValidity
				&& answered.OldestUid == oldestUid;
	}
}
