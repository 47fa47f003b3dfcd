/*
 * Serves a message to the reading view. The body is loaded by placement through
 * MessageBodyService, built by MailBodyDocument, and cleaned by CleanDocument with MailQuoteMarks
 * marking history; that one pass also yields two reports of remote resources. Every policy
 * question and grant runs behind one gate. A grant raises RemoteChanged with the placement, or
 * with null for a sender grant or an outside change, and then returns a recomputed state. Inline
 * cid: parts come from a fresh MimePartLookup on each request.
 */
using MimeKit;
using dorlerex.Core.Common.Html;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.HtmlDocuments;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Rendering;

/// <summary>
/// Prepares one message for display: its cleaned document, its cid:
/// parts, and whether its remote content is allowed.
/// </summary>
/// <remarks>
/// Quoted history is marked by <see cref="MailQuoteMarks"/> while the
/// document is cleaned. Remote content is held back unless the policy
/// allows it for the message or its sender; what it would load is
/// counted and named for the banner.
/// </remarks>
public sealed class MessageContent
{
    private readonly MessageBodyService m_bodies;
    private readonly IRemoteContentPolicy m_policy;
    private readonly ILogger<MessageContent> m_logger;

    public MessageContent(
        MessageBodyService bodies,
        IRemoteContentPolicy policy,
        ILogger<MessageContent> logger)
    {
        m_bodies = bodies;
        m_policy = policy;
        m_logger = logger;

        // A change from outside names no placement, which is read as
        // "some of what is open may be stale".
        m_policy.Changed += (_, _) => RemoteChanged?.Invoke(null);
    }

    /// <summary>
    /// The remote content policy changed, for one placement or, when
    /// <c>null</c>, for anything that may be open.
    /// </summary>
    public event Action<int?>? RemoteChanged;

    /// <summary>
    /// With a count of one, only a single policy read or grant runs at any moment, across all
    /// placements.
    /// </summary>
    private readonly SemaphoreSlim m_policyGate = new(1, 1);

    /// <summary>
    /// The message's document, ready to be framed and displayed.
    /// </summary>
    public async Task<FramedDocument> DocumentAsync(
        int placementId, CancellationToken cancellationToken = default)
    {
        var message = await m_bodies
            .GetMimeMessageAsync(placementId, cancellationToken)
            .ConfigureAwait(false);

        // Only the cleaned markup is kept here; the two remote reports matter only to
        // RemoteStateAsync.
        var (clean, _, _) = await SanitiseAsync(message, cancellationToken).ConfigureAwait(false);

        // The document is cleaned the same way whether or not remote content is allowed, and the
        // allow flag travels beside it in FramedDocument.
        var allow = await AskAsync(
            () => m_policy.IsAllowed(message), cancellationToken).ConfigureAwait(false);

        return new FramedDocument(clean, allow);
    }

    /// <summary>
    /// The part a cid: reference names, read from this placement's message.
    /// </summary>
    public async Task<InlinePart?> PartAsync(
        int placementId, string contentId, CancellationToken cancellationToken = default)
    {
        var message = await m_bodies
            .GetMimeMessageAsync(placementId, cancellationToken)
            .ConfigureAwait(false);

        // The lookup indexes every body part of this message on each call, so nothing is cached
        // between requests.
        return new MimePartLookup(message, m_logger).Read(contentId, cancellationToken);
    }

    /// <summary>
    /// Whether remote content is allowed, what is held back, counted and
    /// named by origin, and whether the sender can be remembered.
    /// </summary>
    /// <remarks>
    /// Runs the same cleansing pass as <see cref="DocumentAsync"/>; both
    /// findings come out of that one pass.
    /// </remarks>
    public async Task<RemoteState> RemoteStateAsync(
        MimeMessage message, CancellationToken cancellationToken = default)
    {
        var (_, attempted, actual) =
            await SanitiseAsync(message, cancellationToken).ConfigureAwait(false);

        return await AskAsync(() =>
        {
            // When the content is allowed, both banner texts are null and nothing is reported as
            // blocked.
            var allowed = m_policy.IsAllowed(message);

            // Said gives null for an empty report, and CanRememberSender is asked in the same
            // gated call, so every field comes from one policy read.
            return new RemoteState(
                allowed,
                allowed ? null : Said(actual),
                allowed ? null : Said(attempted),
                m_policy.CanRememberSender(message));
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Allows remote content for one message or its sender, and returns
    /// what the window should now show.
    /// </summary>
    public async Task<RemoteState> AllowRemoteAsync(
        int placementId, RemoteScope scope, CancellationToken cancellationToken = default)
    {
        // The message is loaded before the gate is taken, so fetching the body never holds up
        // other policy reads.
        var message = await m_bodies
            .GetMimeMessageAsync(placementId, cancellationToken)
            .ConfigureAwait(false);

        // The grant runs behind the same gate as the state reads.
        await m_policyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Any scope other than Sender grants only this one message.
            if (scope is RemoteScope.Sender)
                await m_policy.AllowSenderAsync(message, cancellationToken).ConfigureAwait(false);
            else
                await m_policy.AllowMessageAsync(message, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The release sits in finally, so a grant that fails or is cancelled cannot leave the
            // gate held and block every later read.
            m_policyGate.Release();
        }

        m_logger.LogInformation(
            "Remote content of placement {PlacementId} allowed for the {Scope}",
            placementId, scope);

        // Sender-scoped allows name no placement, since other open
        // messages from that sender are affected too.
        RemoteChanged?.Invoke(scope is RemoteScope.Sender ? null : placementId);

        // The state is recomputed after the event by re-running the whole cleaning pass, so the
        // result reflects the new grant.
        return await RemoteStateAsync(message, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs cleansing and returns the cleaned document with both remote
    /// findings.
    /// </summary>
    private static Task<(string Clean, RemoteResourceReport Attempted, RemoteResourceReport Actual)>
        SanitiseAsync(MimeMessage message, CancellationToken cancellationToken) =>
        CleanDocument.CleanAsync(MailBodyDocument.Of(message), MailQuoteMarks.Marking, cancellationToken);

    /// <summary>
    /// What one finding says, or nothing where there is nothing.
    /// </summary>
    private static string? Said(RemoteResourceReport remote) =>
        remote.Any ? RemoteBlockedWords.Said(remote.Count, remote.Origins) : null;

    /// <summary>
    /// Runs a synchronous policy question under the gate. The result is returned from inside try,
    /// so the release in finally still runs.
    /// </summary>
    private async Task<T> AskAsync<T>(Func<T> question, CancellationToken cancellationToken)
    {
        // If cancellation strikes while waiting, it throws before try, so the gate is released
        // only when it was actually taken.
        await m_policyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return question();
        }
        finally
        {
            m_policyGate.Release();
        }
    }
}
