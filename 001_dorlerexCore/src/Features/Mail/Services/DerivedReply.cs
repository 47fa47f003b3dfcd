namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// A reply built from a source together with the placement it answers.
/// </summary>
public sealed record DerivedReply(
    ReplySource Source,
    int AnsweredPlacementId);
