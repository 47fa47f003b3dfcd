namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// A reply candidate together with the placement it belongs to.
/// </summary>
public sealed record ReplyCard(int PlacementId, ReplyCandidate Candidate);
