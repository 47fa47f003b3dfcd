using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// One account's share of a move: the account, its destination folder, whether it takes every
/// folder, and the messages it carries grouped by the folder they come from.
/// </summary>
public sealed record MailMoveAccountPlan(
    int AccountId,
    MailFolderEntity Destination,
    bool TakesEveryFolder,
    IReadOnlyList<MailMoveGroup> Groups);
