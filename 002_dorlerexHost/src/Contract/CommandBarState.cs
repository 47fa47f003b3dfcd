/*
 * Immutable record holding the command bar's line, caret position, suggestion list and status
 * message.
 */
namespace dorlerex.Host.Contract;

public sealed record CommandBarState(CommandLine Line, int Caret, IReadOnlyList<CommandCompletion> Candidates,
    string Placeholder, bool Looking, string Message);
