namespace dorlerex.Host.Contract;

/// <summary>One row of the command line's suggestion list — what to show, not what to record.</summary>
/// <remarks>
/// <paramref name="Phrase"/> is what `Accept()` reads out: the row's own name for a command, its own
/// title for anything else. Recording the choice is the command line's own business; the host never
/// finds out a command got run this way, any more than it does when a key binding does it.
/// </remarks>
public sealed record CommandRow(string Id, string Title, string Group, string? Phrase);
