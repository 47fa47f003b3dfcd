/*
 * A list source loads one page of entries by skip and take, counts the entries, and can run its
 * search on the server when CanAskServer allows it.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Where a mail list's rows come from: a folder, or any other selection of messages.
/// </summary>
public interface IMailListSource
{
	string Title { get; }

	MailListScope Scope { get; }

	bool IsFolder { get; }

	bool CanFetchOlder { get; }

	bool CanAskServer { get; }

	/// <summary>Runs the list's search on the server; returns how many messages it found.</summary>
	Task<int> AskServerAsync(CancellationToken cancellationToken = default);

	/// <summary>
	/// Loading and counting both receive the write overlay, so the same pending writes shape both
	/// the page and the count.
	/// </summary>
	Task<List<MailListEntry>> LoadAsync(
		bool conversations,
		int skip,
		int take,
		MailHeldRow held,
		MailWriteOverlay writes,
		CancellationToken cancellationToken = default);

	Task<int> CountAsync(MailWriteOverlay writes, CancellationToken cancellationToken = default);

	/// <summary>
	/// The noun that goes with a given count.
	/// </summary>
	string CountNoun(int count);
}
