/*
 * Serves the calendar screens: week and day views come from CalendarShaping and go through
 * CalendarMapper, while an event's details and notes come from CalendarEventDetails. Every method
 * hands its work as a lambda to RpcAnswers.AnswerAsync, together with the logger and the method
 * name.
 */
using dorlerex.Core.Common.Html;
using dorlerex.Core.Features.Calendars.Shaping;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;
namespace dorlerex.Host.Rpc;
/// <summary>
/// I/we serve the calendar methods the calendar screens ask for.
/// </summary>
public sealed class CalendarRpc
{
    private readonly CalendarShaping m_shaping;
    private readonly CalendarEventDetails m_details;
    private readonly ILogger<CalendarRpc> m_logger;
    public CalendarRpc(
        CalendarShaping shaping, CalendarEventDetails details, ILogger<CalendarRpc> logger)
    {
        m_shaping = shaping;
        m_details = details;
        m_logger = logger;
    }
    [JsonRpcMethod("calendar/week")]
    public Task<CalendarWeekView> WeekAsync(DateOnly monday, double hourHeight,
        CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(m_logger, "calendar/week",
            async () => CalendarMapper.ToWeek(
                await m_shaping.WeekAsync(monday, hourHeight, cancellationToken)));
    [JsonRpcMethod("calendar/day")]
    public Task<CalendarDayAnswer> DayAsync(DateOnly date, double hourHeight,
        CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(m_logger, "calendar/day",
            async () => CalendarMapper.ToDayAnswer(
                await m_shaping.DayAsync(date, hourHeight, cancellationToken)));
    [JsonRpcMethod("calendar/event")]
    public Task<CalendarEventAnswer> EventAsync(int eventId, CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "calendar/event", async () =>
        {
            // Two separate reads. If either the detail or the mail target comes back null, the
            // answer is EventGone rather than a partial detail.
            var detail = await m_details.DetailAsync(eventId, cancellationToken);
            var target = await m_details.MailTargetAsync(eventId, cancellationToken);
            return detail is null || target is null
                ? (CalendarEventAnswer)CalendarMapper.EventGone() : CalendarMapper.ToDetail(detail, target);
        });
    [JsonRpcMethod("calendar/notes")]
    public Task<MessageHtml> NotesAsync(int eventId, CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "calendar/notes", async () =>
        {
            var framed = await m_details.NotesAsync(eventId, cancellationToken);
            // A null means the event has no notes frame to show. The exception stops the call here
            // instead of mapping an empty body.
            if (framed is null) { throw new InvalidOperationException("Der Termin ist nicht mehr da."); }
            return MessageMapper.ToHtml(framed);
        });
}
