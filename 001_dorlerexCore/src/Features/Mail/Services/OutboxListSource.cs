/*
 * Presents the Outbox through the list-source interface as a source that lists, counts and fetches
 * nothing, and answers every query at once with an empty result.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The Outbox as a list source. It lists nothing, counts nothing and asks no server.
/// </summary>
public sealed class OutboxListSource : IMailListSource
{
	public string Title => "Postausgang";

	public MailListScope Scope { get; }

	public bool IsFolder => false;
	public bool CanFetchOlder => false;

	// The outbox holds nothing of any provider's, so there is no server to ask.
	public bool CanAskServer => false;

	/// <summary>
	/// The scope is built from the given account id, which may be null, and the Drafts role.
	/// </summary>
	public OutboxListSource(int? accountId) => Scope = MailListScope.For(accountId, MailFolderRole.Drafts);

	/// <summary>
	/// Returns zero without any server call, in line with CanAskServer being false.
	/// </summary>
	public Task<int> AskServerAsync(CancellationToken cancellationToken = default)
		=> Task.FromResult(0);

	/// <summary>
	/// Every page is empty whatever the skip, take, held row or write overlay.
	/// </summary>
	public Task<List<MailListEntry>> LoadAsync(
		bool conversations,
		int skip,
		int take,
		MailHeldRow? held,
		MailWriteOverlay? writes,
		CancellationToken cancellationToken = default)
		=> Task.FromResult(new List<MailListEntry>());

	public Task<int> CountAsync(MailWriteOverlay? writes, CancellationToken cancellationToken = default)
		=> Task.FromResult(0);

	public string CountNoun(int count) => MailListWords.MessagesNoun(count);
}
