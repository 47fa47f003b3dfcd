/*
 * Checks and records permission to load remote content, per message or per sender, and raises
 * Changed so views can check again.
 */
using MimeKit;

namespace dorlerex.Core.Features.Mail.Rendering;

/// <summary>Decides whether a message's remote content may be loaded, and remembers allowances.</summary>
public interface IRemoteContentPolicy
{
	event EventHandler? Changed;

	bool IsAllowed(MimeMessage message);
	bool CanRememberSender(MimeMessage message);
	Task AllowMessageAsync(MimeMessage message, CancellationToken cancellationToken = default);
	Task AllowSenderAsync(MimeMessage message, CancellationToken cancellationToken = default);
}
