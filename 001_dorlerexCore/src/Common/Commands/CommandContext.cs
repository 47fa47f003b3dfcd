namespace dorlerex.Core.Common.Commands;

/// <summary>What applies where a command is to run.</summary>
/// <param name="Scopes">The shortcut scopes that are active.</param>
/// <param name="Compose">The compose window's state.</param>
/// <param name="Front">The open surface in front of the shell.</param>
/// <param name="HasRecording">Whether a recording is ready.</param>
/// <param name="Running">Command IDs already running; these do not apply.</param>
/// <param name="Target">What kind of item the command would act on.</param>
/// <param name="SelectionCount">How many items are selected.</param>
/// <param name="ComposeHasSavedCopy">Whether the compose window has a copy already saved.</param>
/// <param name="CardIsDraft">Whether the card is a draft.</param>
/// <param name="List">Where the highlighted item sits in its list; see <see cref="CommandListState.None"/>.</param>
public sealed record CommandContext(ShortcutScope Scopes, ActionTargetKind Target, int SelectionCount, ComposeState Compose, bool ComposeHasSavedCopy, bool CardIsDraft, CommandListState List, ShellSurface Front, bool HasRecording, IReadOnlySet<string> Running)
{
	/// <summary>Nothing in particular: no target, no selection, nothing running.</summary>
	public static CommandContext Idle { get; } = new(ShortcutScope.Global, ActionTargetKind.None, 0, ComposeState.None, false, false, CommandListState.None, ShellSurface.Other, false, new HashSet<string>());

	/// <summary>Whether the target is a message or a draft.</summary>
	public bool OnMail => Target is ActionTargetKind.Message or ActionTargetKind.DraftMessage;
}
