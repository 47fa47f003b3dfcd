/*
 * Fetches the master event of a recurring series and returns its start, keeping a failed request
 * apart from a master that has no start.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using dorlerex.Core.Common.Calendar;

namespace dorlerex.Core.Features.Calendars.Services;

// The first occurrence of a recurring series, read from its master.
public static class GoogleSeriesStartReader
{
    /// <summary>
    /// Failure is set only when the request failed; a null Start with a null Failure means the
    /// master was read but had no readable start.
    /// </summary>
    public sealed record Result(DateTimeOffset? Start, Exception? Failure);

    public static async Task<Result> ReadAsync(CalendarService service, string calendarId, string masterId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(service);
        Event master;
        try
        {
            // Only Google API and HTTP errors become a Result; any other exception, including
            // cancellation, reaches the caller.
            master = await service.Events.Get(calendarId, masterId).ExecuteAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is GoogleApiException or HttpRequestException)
        {
            // A null Start is ambiguous until here — deleted, or stopped
            // answering. Only a definite answer may call the series unknown.
            return new Result(null, ex);
        }

        var moment = GoogleEventTime.Read(master.Start);
        return new Result(moment?.Value, null);
    }
}
