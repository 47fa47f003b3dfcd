namespace dorlerex.Core.Features.Mail.Services;

/// What a drag needs handed over: the paths of the files it carries, and the words about what
/// could not be offered, if anything.
public sealed record DragFilesAnswer(IReadOnlyList<string> Paths, string? Text);
