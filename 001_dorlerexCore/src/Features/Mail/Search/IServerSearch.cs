namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
/// Runs a search on the server and sorts what comes back into the local cache, so a conversation
/// found there is then shown like one found locally.
/// </summary>
public interface IServerSearch
{
	/// <summary>How many messages the server matched (0 when none).</summary>
	Task<int> SearchAsync(MailSearchQuery query, CancellationToken cancellationToken = default);
}
