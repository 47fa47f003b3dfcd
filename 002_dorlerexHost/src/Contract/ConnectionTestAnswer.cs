namespace dorlerex.Host.Contract;

/// <summary>The answer to a connection test: whether the server was to be reached at all, and the
/// report that goes in front of the user.</summary>
public sealed record ConnectionTestAnswer(bool Reached, string Text);
