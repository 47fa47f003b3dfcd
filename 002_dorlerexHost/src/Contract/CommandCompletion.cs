/*
 * Command bar suggestions, each tagged with a kind and whether it applies.
 */
namespace dorlerex.Host.Contract;

public sealed record CommandCompletion(string Word, string Display, string Title, string Group, string? Icon,
    string? Hint, bool IsApplicable, string Reason, CompletionKind Kind, string? CommandId);
