namespace dorlerex.Host.Contract;

/// <summary>
/// User-provided text for a draft composition step.
/// </summary>
/// <param name="DraftId">Draft already initialized by an earlier step.</param>
/// <param name="Text">Text supplied by the caller.</param>
public sealed record ComposeAnswer(string? DraftId, string Text);
