using dorlerex.Core.Features.CommandLine.Completion;
using dorlerex.Core.Features.CommandLine.Document;

namespace dorlerex.Core.Features.CommandLine.Editing;

/// <summary>
/// The command bar, from its own point of view: the line being written and where the caret stands
/// in it, and what of it there is to show.
/// </summary>
public sealed record CommandBarState(
    Document.CommandLine Line,
    int Caret,
    IReadOnlyList<CommandCompletion> Candidates,
    string Placeholder,
    bool Looking,
    string Message);
