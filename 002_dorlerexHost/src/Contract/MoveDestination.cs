/*
 * Holds a folder target together with its Label and Detail strings.
 */
namespace dorlerex.Host.Contract;

public sealed record MoveDestination(FolderTarget Target, string Label, string? Detail);
