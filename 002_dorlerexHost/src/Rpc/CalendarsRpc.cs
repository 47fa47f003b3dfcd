/*
 * Serves the calendar list and switches a calendar's visibility. Both methods read the calendars
 * from CalendarEventDetails and map them with CalendarMapper.ToEntry. The visibility write goes to
 * CalendarVisibilityStore first, and the answer is then built from a fresh read rather than from
 * the requested value.
 */
using dorlerex.Core.Features.Calendars.Services;
using dorlerex.Core.Features.Calendars.Shaping;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;
namespace dorlerex.Host.Rpc;
/// <summary>
/// I/we serve the calendar list methods.
/// </summary>
public sealed class CalendarsRpc
{
    private readonly CalendarEventDetails m_details;
    private readonly CalendarVisibilityStore m_visibility;
    private readonly ILogger<CalendarsRpc> m_logger;
    public CalendarsRpc(
        CalendarEventDetails details, CalendarVisibilityStore visibility,
        ILogger<CalendarsRpc> logger)
    {
        m_details = details;
        m_visibility = visibility;
        m_logger = logger;
    }
    [JsonRpcMethod("calendars/list")]
    public Task<IReadOnlyList<CalendarListEntryView>> ListAsync(CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "calendars/list", async () =>
        {
            var entries = new List<CalendarListEntryView>();
            // Every calendar is mapped in the order it is returned, so an empty source gives an
            // empty list rather than null. The list is returned as a read-only wrapper.
            entries.AddRange((await m_details.CalendarsAsync(cancellationToken))
                .Select(CalendarMapper.ToEntry));
            return (IReadOnlyList<CalendarListEntryView>)entries.AsReadOnly();
        });
    /// <summary>
    /// I/we write one calendar's showing and answer with the calendar's settled state, read back
    /// afterwards, or the calendar is gone.
    /// </summary>
    [JsonRpcMethod("calendars/setVisible")]
    public Task<CalendarVisibilityAnswer> SetVisibleAsync(
        int calendarId, bool visible, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(m_logger, "calendars/setVisible", async () =>
        {
            // A false from the store means there was nothing to write, and the answer is Gone
            // without reading the list.
            if (!await m_visibility.SetShownAsync(calendarId, visible, cancellationToken))
            { return new CalendarVisibilityAnswer.Gone(); }
            // The list is read again after the write and searched by id, taking the first match.
            // If the calendar vanished between the write and this read, the answer is still Gone.
            var entry = (await m_details.CalendarsAsync(cancellationToken))
                .FirstOrDefault(entry => entry.Id == calendarId);
            return entry is null
                ? (CalendarVisibilityAnswer)new CalendarVisibilityAnswer.Gone()
                : new CalendarVisibilityAnswer.Written(CalendarMapper.ToEntry(entry));
        });
}
