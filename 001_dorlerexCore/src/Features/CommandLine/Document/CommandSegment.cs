/*
 * Describes one element of a command line: its kind, the text shown, and an optional Id, with a
 * factory method for each kind.
 */
namespace dorlerex.Core.Features.CommandLine.Document;

public sealed record CommandSegment(
    CommandSegmentKind Kind,
    string Display,
    string? Id = null)
{
    public bool IsChip => Kind != CommandSegmentKind.Text;
    /// <summary>
    /// Falls back to Display when there is no Id, which always holds for raw text segments.
    /// </summary>
    public string Argument => Id ?? Display;

    public static CommandSegment Object(string noun) =>
        new(CommandSegmentKind.Object, noun, noun);

    public static CommandSegment Verb(string display, string id) =>
        new(CommandSegmentKind.Verb, display, id);

    public static CommandSegment Parameter(string display, string id) =>
        new(CommandSegmentKind.Parameter, display, id);

    public static CommandSegment Value(string display, string id) =>
        new(CommandSegmentKind.Value, display, id);

    public static CommandSegment RawText(string text) =>
        new(CommandSegmentKind.Text, text);
}
