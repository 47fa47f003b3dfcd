namespace dorlerex.Host.Contract;

/// <summary>What the host places on the drag clipboard when a drag leaves the window.</summary>
/// <param name="Paths">File paths to lay on the clipboard as a file-drop.</param>
/// <param name="Text">Plain text to lay on the clipboard.</param>
public sealed record DragFiles(IReadOnlyList<string> Paths, string? Text);
