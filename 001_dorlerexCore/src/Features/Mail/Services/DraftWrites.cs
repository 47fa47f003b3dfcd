using dorlerex.Core.Common;

namespace dorlerex.Core.Features.Mail.Services;

/// What a window does to a draft it is writing, handed in rather than reached for: tests stand
/// in their own rather than open the network account the window's do.
public sealed record DraftWrites(
    Func<int, MailDraft, SavedDraft?, CancellationToken, Task<SavedDraft?>> Save,
    Func<int, MailDraft, string, CancellationToken, Task> Send);
