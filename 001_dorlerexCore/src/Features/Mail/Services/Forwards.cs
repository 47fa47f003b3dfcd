using dorlerex.Core.Common.Files;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// One candidate in the forward-messages chooser: a message by its store id and subject.
/// </summary>
/// <param name="MessageId">The message's store id.</param>
/// <param name="Subject">Its subject as stored.</param>
public sealed record ForwardPick(int MessageId, string Subject);

/// <summary>
/// The messages carried out of the account's own store for forwarding.
/// </summary>
/// <param name="Messages">The carried-out messages, in carry order.</param>
/// <param name="Missing">The picked messages that were not found.</param>
/// <param name="TooLarge">True when a message was too large to carry.</param>
public sealed record ForwardCarry(
	IReadOnlyList<ForwardedMessage> Messages,
	IReadOnlyList<string> Missing,
	bool TooLarge);
