namespace dorlerex.Host.Contract;

using dorlerex.Core;

/// <summary>
/// One message's body as long text: the same text the message window
/// shows and speaks, the same <see cref="Body{T}.Wrap"/>ped lines too.
/// </summary>
/// <param name="Text">The whole body, blank line between paragraphs.</param>
public sealed record BodyText(string Text);
