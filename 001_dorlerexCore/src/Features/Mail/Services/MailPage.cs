namespace dorlerex.Core.Features.Mail.Services;

/// <param name="FetchOlderFirst">
/// Set when the page came up short although the source holds rows and can
/// still fetch older ones, so a control can ask for the window to grow.
/// </param>
public sealed record MailPage(IReadOnlyList<MailListEntry> Entries,
    int? Total, bool HasMore, bool FetchOlderFirst);
