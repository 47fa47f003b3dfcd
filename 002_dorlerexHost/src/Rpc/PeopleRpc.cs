/*
 * Serves recipient completion and recipient-line edits. Completion asks the address book for up to
 * limit matches of the typed text and maps each to a name and address pair. A line commit is a
 * synchronous call to RecipientLineMapper.Apply with the operation, current state, text and
 * optional number, returned as a completed task.
 */
using dorlerex.Core.Features.Contacts.Completion;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>Recipient auto-completion and the recipient-line commit.</summary>
public sealed class PeopleRpc(AddressBookSource book, ILogger<PeopleRpc> logger)
{
	private readonly AddressBookSource m_book = book;
	private readonly ILogger<PeopleRpc> m_logger = logger;

	/// <summary>Known people matching the typed text.</summary>
	[JsonRpcMethod("people/complete")]
	public Task<IReadOnlyList<MailPerson>> CompleteAsync(string text, int limit, CancellationToken cancellationToken) =>
		RpcAnswers.AnswerAsync(
			m_logger,
			"people/complete",
			async () =>
			{
				// Text and limit go to the address book unchecked; any validation happens there.
				IReadOnlyList<KnownAddress> matches = await m_book.MatchingAsync(text, limit, cancellationToken);

				// Materialises the lazy projection in match order, so it is evaluated before the
				// answer is serialised.
				IReadOnlyList<MailPerson> people = [.. matches.Select(person => new MailPerson(person.Name, person.Address))];

				return people;
			}
		);

	/// <summary>One commit of the recipient lines.</summary>
	[JsonRpcMethod("people/line")]
	public Task<RecipientLineAnswer> LineAsync(string op, RecipientLineState? line, string? text, int? number) =>
		RpcAnswers.AnswerAsync(m_logger, "people/line", () => Task.FromResult(RecipientLineMapper.Apply(op, line, text, number)));
}
