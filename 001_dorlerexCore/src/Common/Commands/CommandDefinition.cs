namespace dorlerex.Core.Common.Commands;

/// <summary>A registered command: identity, a guard decided over the context, and a title.</summary>
/// <param name="Title">The static label, and the fallback when <see cref="TitleNow"/> has nothing of its own to say.</param>
/// <param name="TitleNow">The label as it stands now, when the same command reads better changing with the state; null keeps <paramref name="Title"/>.</param>
public sealed record CommandDefinition(string Id, string Title, string Group, Func<CommandContext, bool>? AppliesWhen = null, Func<CommandContext, string?>? TitleNow = null)
{
	/// <summary>Whether the command applies in this context: never while it is running, otherwise as <see cref="AppliesWhen"/> decides.</summary>
	public bool Applies(CommandContext context) => !context.Running.Contains(Id) && (AppliesWhen == null || AppliesWhen(context));

	/// <summary>The label to show in this context, falling back to <see cref="Title"/>.</summary>
	public string TitleIn(CommandContext context) => TitleNow?.Invoke(context) ?? Title;
}
