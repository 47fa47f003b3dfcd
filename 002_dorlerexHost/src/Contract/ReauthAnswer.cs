namespace dorlerex.Host.Contract;

/// <summary>
/// The answer to a reauthorize request: whether it succeeded, and the text that came with it.
/// </summary>
public sealed record ReauthAnswer(bool Ok, string Text);
