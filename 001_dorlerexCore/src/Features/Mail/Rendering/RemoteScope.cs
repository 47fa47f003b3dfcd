/*
 * Two scopes; Message, the zero value, is the narrower one.
 */
namespace dorlerex.Core.Features.Mail.Rendering;

/// <summary>
/// What an allowance covers: one message's own remote content, or every message from its sender.
/// </summary>
public enum RemoteScope
{
	Message,
	Sender,
}
