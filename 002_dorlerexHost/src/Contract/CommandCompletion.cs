/*
 * Command bar suggestions, each tagged with a kind and whether it applies.
 */
using System.Text.Json.Serialization;

namespace dorlerex.Host.Contract;

/// <summary>
/// Kinds are written to JSON as member names, so renaming a member changes the wire value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<CompletionKind>))]
public enum CompletionKind
{
    Command,
    Param,
    Folder,
    Account,
    Preset,
    Hint
}

public sealed record CommandCompletion(string Word, string Display, string Title, string Group, string Icon,
    string Hint, bool IsApplicable, string Reason, CompletionKind Kind, string CommandId);
