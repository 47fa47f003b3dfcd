namespace dorlerex.Core.Common.Commands;

/// <summary>Where the highlighted item sits in its list, for commands that step through it.</summary>
public sealed record CommandListState(bool HasNext, bool HasPrevious, bool IsFolder, bool CanLoadMore, bool CanAskServer)
{
	/// <summary>No list: nothing before, nothing after, nothing more to load.</summary>
	public static CommandListState None { get; } = new(false, false, false, false, false);
}
