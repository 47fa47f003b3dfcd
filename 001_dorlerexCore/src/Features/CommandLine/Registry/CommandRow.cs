namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// A command's id, its name, its group and the phrase its verb builds: one row of the
/// summary's table.
/// </summary>
public sealed record CommandRow(string Id, string Title, string Group, string? Phrase);
