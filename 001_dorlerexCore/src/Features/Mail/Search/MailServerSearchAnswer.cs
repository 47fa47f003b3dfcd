using dorlerex.Core.Features.Mail.Services;

namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
/// The state of a server search, how many it found, the words shown for
/// it, the failure if any, and the list it belongs to.
/// </summary>
public sealed record MailServerSearchAnswer(
    MailServerSearchState State,
    int Found,
    string? Text,
    Exception? Error,
    MailListState List);
