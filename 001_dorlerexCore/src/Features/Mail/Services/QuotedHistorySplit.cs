namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
///     The part of a message typed by its sender and the history quoted beneath it.
/// </summary>
public sealed record QuotedHistorySplit(string Own, string Quote)
{
    /// <summary>
    ///     True when history was quoted at all.
    /// </summary>
    public bool HasQuote => Quote.Length > 0;

    /// <summary>
    ///     True when the sender wrote nothing of their own, only sent the history on.
    /// </summary>
    public bool IsOnlyQuote => Own.Length == 0 && HasQuote;

    /// <summary>
    ///     How many lines of the quote carry text beyond their quote markers.
    /// </summary>
    public int QuotedLineCount { get; } = Quote.Length is 0
        ? 0
        : Quote.Split('\n').Count(line => line.TrimStart('>', ' ', '\t').Trim().Length > 0);
}
