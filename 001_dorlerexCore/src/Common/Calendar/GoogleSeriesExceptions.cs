/*
 * Answers every exception of a recurring series once its master has been answered. Listing and
 * writing are left to delegates, so the walk itself makes no calendar calls. Each instance is
 * sorted into one of four lists: written, already holding, failed or skipped. All four lists are
 * returned in the result. Failures other than cancellation go to the callbacks and never stop the
 * walk.
 */
using Google.Apis.Calendar.v3.Data;

namespace dorlerex.Core.Common.Calendar;

public static class GoogleSeriesExceptions
{
    /// <summary>
    /// Walks a series's exceptions, writing the answer to every instance a reader's participation rests on
    /// rather than only the master. Cancelled exceptions are skipped, and instances already carrying the answer
    /// are recorded as holding without a write.
    /// </summary>
    /// <remarks>
    /// A failed listing leaves the answer on the master only; a failed write names the instance it belongs to.
    /// </remarks>
    public static async Task<GoogleAnswerResult> AnswerAsync(
        string masterId,
        Func<CancellationToken, Task<IList<Event>>> list,
        IReadOnlyCollection<string> readerAddresses,
        bool isPrimaryCalendar,
        InvitationAnswer answer,
        Func<Event, CancellationToken, Task<bool>> write,
        Action<Exception> readFailed,
        Action<string, Exception> writeFailed,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(masterId);
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(readerAddresses);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(readFailed);
        ArgumentNullException.ThrowIfNull(writeFailed);

        // An answer with no Google response word is rejected before anything is listed or written.
        var word = InvitationAnswers.ToGoogle(answer)
            ?? throw new ArgumentOutOfRangeException(nameof(answer), answer, "Not an answer a person can give.");

        IList<Event> items;

        // The filter lets cancellation propagate; any other listing error is reported and turns
        // into MasterOnly.
        try
        {
            items = await list(cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            readFailed(ex);
            return GoogleAnswerResult.MasterOnly;
        }

        var written = new List<string>();
        var holding = new List<string>();
        var failures = new List<string>();
        var skipped = new List<string>();

        // Only items whose RecurringEventId is the master's id count; the master itself and
        // unrelated items are passed over.
        foreach (var instance in items.Where(item => item.RecurringEventId == masterId))
        {
            var attendee = GoogleAttendeeResolver.PersonOf(instance.Attendees, a => a.Email, a => a.Self == true,
                readerAddresses, isPrimaryCalendar);

            // A cancelled instance, or one where no attendee matches the reader, is skipped
            // without a write.
            if (EventStatusWords.IsCancelled(instance.Status) || attendee is null)
                skipped.Add(instance.Id!);
            else if (attendee.ResponseStatus == word)
                holding.Add(instance.Id!);
            else
                try
                {
                    (await write(instance, cancellationToken) ? written : skipped).Add(instance.Id!);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // A failing write is recorded and logged, and the loop goes on with the next
                    // instance.
                    failures.Add(instance.Id!);
                    writeFailed(instance.Id!, ex);
                }
        }

        return new GoogleAnswerResult(true, true, written, holding, failures, skipped);
    }
}
