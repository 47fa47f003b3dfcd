/*
 * Runs one background loop that repeatedly asks MailBackfillQuery for the next placement without a
 * body inside the cache depth. It fetches that body through MessageBodyService and pauses before
 * the next one. Start and StopAsync own the loop task and its cancellation source; the skip set,
 * fill counter and memory mark are used only by the loop. When nothing is left, the loop reports
 * memory for the batch it filled and sleeps before asking again. It also reports after every
 * ReclaimEvery fills along the way.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using dorlerex.Core.Common.Diagnostics;
using dorlerex.Shared.Data;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Fills bodies in the background, so opening a message that was never read usually
/// finds it cached already (<see cref="MessageBodyService"/> stays the fallback for
/// whatever arrives before this gets to it).
/// </summary>
/// <remarks>
/// Which placement is next is one cheap query (<see cref="MailBackfillQuery"/>), and
/// there is a pause between messages (<see cref="BetweenMessages"/>): backfilling is not
/// in a hurry.
/// </remarks>
public sealed class MailBackfillService : IAsyncDisposable
{
    /// <remarks>
    /// How many filled bodies pass between two memory reports.
    /// </remarks>
    private const int ReclaimEvery = 200;

    private readonly MessageBodyService m_bodies;
    private readonly MailCacheDepth m_depth;
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;
    private readonly TimeProvider m_clock;
    private readonly ILogger<MailBackfillService> m_logger;
    /// <summary>
    /// Placements whose fetch failed. The set lasts for the life of this service, including across
    /// Stop and Start, and is passed to every query.
    /// </summary>
    private readonly HashSet<int> m_skip = [];
    private CancellationTokenSource? m_cancellation;
    private Task? m_loop;
    /// <summary>
    /// Bodies filled since the last idle report; reset only when the loop finds nothing to do.
    /// </summary>
    private int m_filled;
    /// <summary>
    /// Baseline from MemoryReport.Mark, handed to the next ReclaimAsync and renewed after each
    /// report.
    /// </summary>
    private long m_mark;

    public MailBackfillService(
        MessageBodyService bodies,
        MailCacheDepth depth,
        IDbContextFactory<MailDbContext> dbFactory,
        TimeProvider clock,
        ILogger<MailBackfillService> logger)
    {
        m_bodies = bodies;
        m_depth = depth;
        m_dbFactory = dbFactory;
        m_clock = clock;
        m_logger = logger;
    }

    public void Start()
    {
        // Calling Start again while a loop exists does nothing, so only one loop runs.
        if (m_loop is not null)
        {
            return;
        }

        m_cancellation = new CancellationTokenSource();
        // Task.Run starts the loop on the thread pool, so Start returns at once.
        m_loop = Task.Run(() => RunAsync(m_cancellation.Token));
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        if (m_cancellation is null)
        {
            return;
        }

        // Cancelling ends the loop at its next await on the token. ct limits only how long this
        // method waits for that, not the loop itself.
        await m_cancellation.CancelAsync();
        if (m_loop is not null)
        {
            await m_loop.WaitAsync(ct);
        }

        // Clearing both fields lets a later Start create a fresh loop.
        m_cancellation.Dispose();
        m_cancellation = null;
        m_loop = null;
    }

    /// <summary>
    /// Disposal stops with no time limit on the wait.
    /// </summary>
    public ValueTask DisposeAsync() => new(StopAsync());

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        m_logger.LogInformation("Backfill started");
        m_mark = MemoryReport.Mark();
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // A fresh query each round picks up newly arrived messages and changes to the
                // cache depth.
                int? next;
                try
                {
                    next = await NextAsync(cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed query is retried after the idle wait rather than ending the loop.
                    m_logger.LogWarning(ex, "Backfill query failed");
                    await Task.Delay(WhenIdle, m_clock, cancellationToken);
                    continue;
                }

                if (next is null)
                {
                    // Reports only when something was filled since the last idle pass. After 450
                    // fills the loop has already reported at 200 and 400; here it reports the
                    // whole batch of 450, then counts from zero.
                    if (m_filled > 0)
                    {
                        await MemoryReport.ReclaimAsync(m_logger, $"a backfill of {m_filled} message(s)", m_mark);
                        m_mark = MemoryReport.Mark();
                        m_filled = 0;
                    }

                    await Task.Delay(WhenIdle, m_clock, cancellationToken);
                    continue;
                }

                try
                {
                    // The returned text is discarded; the call is made for the fetch it performs.
                    await m_bodies.GetBodyTextAsync(next.Value, cancellationToken);
                    m_filled++;
                    // With ReclaimEvery at 200, reports come at fills 200, 400 and so on within
                    // one busy stretch.
                    if (m_filled % ReclaimEvery == 0)
                    {
                        await MemoryReport.ReclaimAsync(m_logger, $"{m_filled} backfilled message(s)", m_mark);
                        m_mark = MemoryReport.Mark();
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One bad message must not stop the loop, and retrying it on the
                    // very next round would spin forever on a permanent failure (a
                    // truncated download, a malformed message) — so it is left out of
                    // the candidate query for the rest of this session.
                    m_skip.Add(next.Value);
                    m_logger.LogWarning(ex, "Backfill skipped placement {PlacementId}", next.Value);
                }

                // The pause follows failures as well as fills, so a run of bad messages is still
                // paced.
                await Task.Delay(BetweenMessages, m_clock, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the query, the fetch or either delay ends the loop quietly.
                break;
            }
        }

        m_logger.LogInformation("Backfill stopped");
    }

    private async Task<int?> NextAsync(CancellationToken cancellationToken)
    {
        // A short-lived context per round keeps no tracked state between rounds.
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // Since is read anew each round, so a change to the cache depth applies from the next
        // query.
        return await MailBackfillQuery.NextAsync(db, m_depth.Since, m_skip, cancellationToken);
    }

    /// <summary>
    /// The courtesy pause between fetches: backfilling is not in a hurry.
    /// </summary>
    private static readonly TimeSpan BetweenMessages = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// How long the loop waits before asking again once nothing is left to fill.
    /// </summary>
    private static readonly TimeSpan WhenIdle = TimeSpan.FromSeconds(30);
}
