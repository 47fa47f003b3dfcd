/*
 * Copies each picked message from the caller's openRaw delegate into memory and packs the results
 * into a ForwardCarry. A pick whose stream is null adds only its subject to the skipped list.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Reads the original mail the user selected for forwarding, as RFC 822 bytes to re-attach,
/// together with the subjects of any that were not available.
/// </summary>
public static class ForwardedMessageReader
{
    /// <summary>
    /// Reads each selected message, in the order the user selected them.
    /// A message that cannot be read is dropped and its subject returned instead, so one
    /// unreadable message neither fails the forward nor goes unexplained.
    /// </summary>
    /// <remarks>
    /// Reading stops once the total read passes the attachment size cap; what was carried
    /// up to then is returned and marked as overflowed.
    /// </remarks>
    public static async Task<ForwardCarry> ReadAsync(
        IReadOnlyList<ForwardPick> picked,
        Func<int, CancellationToken, Task<Stream?>> openRaw,
        CancellationToken cancellationToken = default)
    {
        List<ForwardedMessage> carried = [];
        List<string> skipped = [];

        long filled = 0;
        foreach (var pick in picked)
        {
            // A null stream marks the message as unavailable, and await using disposes each stream
            // before the next pick is opened.
            await using var source = await openRaw(pick.MessageId, cancellationToken);
            if (source is null)
            {
                skipped.Add(pick.Subject);
                continue;
            }

            using var buffer = new MemoryStream();
            await source.CopyToAsync(buffer, cancellationToken);

            // The running total is a long, and it includes the message that is about to be checked
            // against the cap.
            filled += buffer.Length;
            // The cap is 25 MiB. The message that pushes the total past it is not carried, and the
            // picks after it are neither read nor listed as skipped.
            if (filled > 25L * 1024 * 1024)
            {
                return new ForwardCarry(carried, skipped, TooLarge: true);
            }

            carried.Add(new ForwardedMessage(pick.Subject, buffer.ToArray()));
        }

        return new ForwardCarry(carried, skipped, TooLarge: false);
    }
}
