/*
 * Builds the face a collapsed conversation shows from its loaded copies. The topic and count lines
 * come from the conversation text helpers, and the card comes from the first copy. Of does no
 * sorting, so the caller's newest-first order decides which card is shown.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The face a conversation shows while it is reading collapsed: the card of the conversation's newest message, with
/// the topic line and the message-count line of the conversation. A pure, derived reading of an already-materialized
/// conversation: it prefetches nothing, edits nothing, writes no store.
/// </summary>
public sealed record ConversationTopFace(string Subject, string CountText, CardFace Card)
{
	/// <summary>
	/// The face from a conversation's loaded copies, first the newest: the newest copy's card, the conversation's topic
	/// line and the count line for the copies given.
	/// </summary>
	/// <param name="newestFirst">The copies of one conversation, loaded and put newest first.</param>
	/// <returns>The face the conversation shows while it is reading collapsed.</returns>
	/// <exception cref="ArgumentNullException">Thrown when <paramref name="newestFirst"/> is <see langword="null"/>.</exception>
	/// <exception cref="ArgumentException">Thrown when <paramref name="newestFirst"/> holds no copy at all.</exception>
	public static ConversationTopFace Of(IReadOnlyList<MailListEntry> newestFirst)
	{
		ArgumentNullException.ThrowIfNull(newestFirst);
		// An empty list is refused before anything is built, because the card is taken from index
		// zero. With three copies, the count line is built from 3 and the card from the copy at
		// index 0.
		if (newestFirst.Count == 0)
		{
			throw new ArgumentException("A conversation holds at least one message.", nameof(newestFirst));
		}

		return new ConversationTopFace(
			Subject: ConversationText.Subject(newestFirst),
			CountText: ConversationText.CountText(newestFirst.Count),
			Card: CardFace.Of(newestFirst[0]));
	}
}
