/*
 * Runs one teardown step while bounding what can go wrong: it logs before and after the awaited
 * step, and turns a cancellation or any other exception into a warning. Because nothing escapes,
 * each step can be run one after another and every step always gets its turn.
 */
namespace dorlerex.Core.Common.Lifetime;

using Microsoft.Extensions.Logging;

/// <summary>
/// Lets go of one thing on the way out, so that closing the program cannot stop anywhere
/// along the way and leave part of it running and part of it gone.
/// </summary>
public static class ShutdownStep
{
    /// <summary>
    /// Runs one step of the teardown: logs that the thing is being let go of, waits for the
    /// step, logs that it has been let go of, and lets no failure through. A step that fails
    /// or runs out of time at this point is logged rather than raised, because by now there
    /// is nothing left to do with a problem but know about it.
    /// </summary>
    /// <param name="what">The thing being let go of, for what is logged.</param>
    public static async Task RunAsync(
        ILogger logger, string what, Func<CancellationToken, Task> step, CancellationToken cancellationToken)
    {
        try
        {
            logger.LogInformation("Letting go of {What}", what);
            await step(cancellationToken);
            logger.LogInformation("Let go of {What}", what);
        }
        catch (OperationCanceledException)
        {
            logger.LogWarning("Letting go of {What} ran out of time on the way out", what);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Letting go of {What} failed", what);
        }
    }
}
