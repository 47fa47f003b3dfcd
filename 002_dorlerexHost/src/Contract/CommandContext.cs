/*
 * Gathers a command's context into one immutable record value.
 */
using System.Collections.Generic;

namespace dorlerex.Host.Contract;

/// <summary>
/// Record equality compares Scopes and Running by reference, not by their contents.
/// </summary>
public sealed record CommandContext(
    IReadOnlyList<string> Scopes,
    ActionTargetKind Target,
    int SelectionCount,
    ComposeState Compose,
    bool ComposeHasSavedCopy,
    bool CardIsDraft,
    CommandListState List,
    ShellSurface Front,
    bool HasRecording,
    IReadOnlyList<string> Running);
