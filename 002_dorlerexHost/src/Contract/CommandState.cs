namespace dorlerex.Host.Contract;

/// <summary>One command, for a command-line row's tri-state indicator.</summary>
/// <param name="Id">The command's id — what the command line looks it up by, since it has the description already.</param>
/// <param name="Applies">Whether it applies right now, to whatever's selected in the panel this command line was opened from.</param>
/// <param name="Title">The title it shows next to the id — carried so the command line doesn't need its own copy of "what `delete` says about itself."</param>
public sealed record CommandState(string Id, bool Applies, string Title);
