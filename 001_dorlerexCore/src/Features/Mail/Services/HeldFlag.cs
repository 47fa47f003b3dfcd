using dorlerex.Shared.Data;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// One flag write the mail server has not acknowledged yet, as the placement it was made on
/// has it now.
/// </summary>
/// <param name="PlacementId">The placement the flag is written on.</param>
/// <param name="Flag">The flag being written.</param>
/// <param name="Value">Whether the flag is set once the write is through.</param>
public readonly record struct HeldFlag(
    int PlacementId,
    MailMessageFlags Flag,
    bool Value);
