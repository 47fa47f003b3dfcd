namespace dorlerex.Core.Common.Commands;

/// <summary>
/// One line in the command bar's list: what it shows, and what selecting it does.
/// </summary>
public sealed record CommandBarValue(string Display, string Id);
