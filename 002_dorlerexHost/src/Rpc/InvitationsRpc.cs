/*
 * Serves the shell's invitation calls. An answer string and an optional scope are mapped to core
 * values and sent down one of two paths. An invitation that came with a mail message goes through
 * ReceivedInvitations by its placement id. One taken from a calendar event goes through
 * CalendarInvitations by its event id, together with the scope. Both calls run inside
 * RpcAnswers.AnswerAsync under their method name, with the method's logger.
 */
using System.Diagnostics;
using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Features.Calendars.Services;
using dorlerex.Core.Features.Calendars.Shaping;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>The method a person pressing Yes, Maybe or No on an invitation calls.</summary>
public sealed class InvitationsRpc
{
    private readonly ReceivedInvitations m_received;
    private readonly CalendarInvitations m_events;
    private readonly CalendarEventDetails m_details;
    private readonly ILogger<InvitationsRpc> m_logger;

    public InvitationsRpc(
        ReceivedInvitations received,
        CalendarInvitations events,
        CalendarEventDetails details,
        ILogger<InvitationsRpc> logger)
    {
        m_received = received;
        m_events = events;
        m_details = details;
        m_logger = logger;
    }

    [JsonRpcMethod("invitations/answer")]
    public Task<InvitationPressed> AnswerAsync(
        InvitationOrigin origin,
        string answer,
        string? scope,
        CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "invitations/answer", async () =>
        {
            // Checked before the mapping, so a missing origin fails as an argument error before
            // anything is answered.
            ArgumentNullException.ThrowIfNull(origin);

            InvitationAnswer pressed = InvitationMapper.ToAnswer(answer);
            AnswerScope? scopeChoice = InvitationMapper.ToScope(scope);

            // Only event origins can take a scope. A message origin that comes with any scope is
            // refused before anything is answered, rather than having the scope dropped.
            if (origin is InvitationOrigin.Message && scopeChoice is not null)
            {
                throw new ArgumentException(
                    $"A message's invitation takes no scope, and '{scope}' was sent.",
                    nameof(scope));
            }

            switch (origin)
            {
                case InvitationOrigin.Message message:
                    await m_received.AnswerAsync(message.PlacementId, pressed, cancellationToken);
                    break;

                case InvitationOrigin.Event eventOrigin:
                    // A null scopeChoice is passed through as it is; what it means is left to
                    // CalendarInvitations.
                    await m_events.AnswerAsync(eventOrigin.EventId, pressed, scopeChoice, cancellationToken);
                    break;

                default:
                    throw new UnreachableException($"Unknown invitation origin {origin}");
            }

            // The reply echoes the parsed answer in its wire form, not the raw string the caller
            // sent.
            return new InvitationPressed(WireNames.Of(pressed));
        });

    /// <summary>Every invitation still to answer, oldest first.</summary>
    [JsonRpcMethod("invitations/list")]
    public Task<IReadOnlyList<InvitationRowView>> ListAsync(CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync<IReadOnlyList<InvitationRowView>>(m_logger, "invitations/list", async () =>
        {
            // Rows keep the order in which InvitationsAsync returns them; each one is mapped by
            // CalendarMapper.ToInvitation.
            var rows = new List<InvitationRowView>();
            rows.AddRange((await m_details.InvitationsAsync(cancellationToken))
                .Select(CalendarMapper.ToInvitation));
            return rows;
        });
}
