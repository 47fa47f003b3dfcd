namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// One of the reader's own words, as stored - the word and the command it answers to.
/// </summary>
/// <param name="Id">The stored row's identity.</param>
/// <param name="Word">The word, trimmed and lower-cased.</param>
/// <param name="CommandId">The command the word answers to.</param>
public sealed record CommandAlias(int Id, string Word, string CommandId);
