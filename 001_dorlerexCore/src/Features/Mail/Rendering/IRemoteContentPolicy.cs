/*
 * Checks and records permission to load remote content, per message or per sender, and raises
 * Changed so views can check again.
 */
using MimeKit;

namespace dorlerex.Core.Features.Mail.Rendering;

/// <summary>What the renderer needs to know about a message's remote content, without seeing
/// where the question is answered from.</summary>
/// <remarks>
/// <para><see cref="RemoteContentPolicy"/> answers from the remote content setting, the
/// standing answer for the message's sender, and a message's own allowance.</para>
/// </remarks>
public interface IRemoteContentPolicy
{
    /// <summary>Raised when an answer may change what the open message shows: the remote
    /// content setting changed, or the stored answers have been read.</summary>
    event EventHandler? Changed;

    /// <summary>True when remote content from this message is answered, through any route:
    /// remote content allowed in general (the setting), a standing answer for the message's
    /// sender, or a yes on this message.</summary>
    bool IsAllowed(MimeMessage message);

    /// <summary>True when the message's sender has no standing answer yet, so the per-sender
    /// option still applies. False while the stored answers are still being read.</summary>
    bool CanRememberSender(MimeMessage message);

    /// <summary>The yes to this message only ("Show remote content for this message").</summary>
    Task AllowMessageAsync(MimeMessage message, CancellationToken cancellationToken = default);

    /// <summary>The standing yes for every message from this sender ("Always allow from this
    /// sender").</summary>
    Task AllowSenderAsync(MimeMessage message, CancellationToken cancellationToken = default);
}

/// <param name="Allowed">True when remote content from this message is being shown now.</param>
/// <param name="CanRememberSender">True when the per-sender option still applies.</param>
public sealed record RemoteState(
    bool Allowed,
    string? BlockedText,
    string? BlockedTextShown,
    bool CanRememberSender);
