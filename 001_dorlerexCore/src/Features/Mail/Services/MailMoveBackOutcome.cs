using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Outcome of a move-back request.
/// <list type="bullet">
///   <item><description><b>Queued</b> — messages whose move-back was newly queued by this call.</description></item>
///   <item><description><b>AlreadyBack</b> — the number of messages whose move-back was already queued, counted
///   separately so callers can avoid falsely reporting a new move-back.</description></item>
///   <item><description><b>Landed</b> — the messages that were accepted this call; empty when every message
///   was declined.</description></item>
/// </list>
/// </summary>
public sealed record MailMoveBackOutcome(
    IReadOnlyList<MovedFrom> Queued,
    int AlreadyBack,
    IReadOnlyList<MovedFrom> Landed);
