using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Placements in <paramref name="Source"/> that move together.
/// </summary>
public sealed record MailMoveGroup(
    MailFolderEntity Source,
    IReadOnlyList<MailFolderMessageEntity> Placements);
