namespace dorlerex.Core.Common.Commands;

/// <summary>
/// One command in one context, for the command bar to show, <see cref="Applies"/> telling whether it applies.
/// </summary>
public sealed record CommandState(string Id, bool Applies, string Title);
