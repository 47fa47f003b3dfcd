/*
 * Holds the command bar's state as an immutable value: resolved segments followed by a buffer of
 * text still being typed. Each change returns a new instance, and adding segments always clears
 * the buffer. Decompose and Drop take back the last segment, and ToText joins everything with
 * single spaces.
 */
using System.Collections.Immutable;

namespace dorlerex.Core.Features.CommandLine.Document;

public sealed record CommandLine
{
    public static readonly CommandLine Empty = new();

    public ImmutableList<CommandSegment> Segments { get; }
    public string Buffer { get; }

    public CommandSegment? Verb => Segments.FirstOrDefault(s => s.Kind == CommandSegmentKind.Verb);
    public CommandSegment? Object => Segments.FirstOrDefault(s => s.Kind == CommandSegmentKind.Object);
    /// <summary>
    /// A buffer holding only spaces still counts as not empty.
    /// </summary>
    public bool IsEmpty => Segments.Count == 0 && Buffer.Length is 0;
    
    private CommandLine() : this(ImmutableList<CommandSegment>.Empty, "")
    {
    }

    private CommandLine(ImmutableList<CommandSegment> segments, string buffer)
    {
        Segments = segments;
        Buffer = buffer;
    }

    public CommandLine Add(CommandSegment segment)
        => new(Segments.Add(segment), "");

    public CommandLine AddRange(IEnumerable<CommandSegment> segments)
        => new(Segments.AddRange(segments), "");

    public CommandLine WithBuffer(string buffer)
        => new(Segments, buffer);

    public CommandLine Committing()
    {
        // A whitespace-only buffer is cleared rather than committed as an empty text segment.
        var typedText = Buffer.Trim();
        return typedText is { Length: > 0 }
            ? Add(CommandSegment.RawText(typedText))
            : WithBuffer("");
    }

    public CommandLine? Decompose()
    {
        if (Segments.Count is 0)
            return null;

        var last = Segments[^1];
        // The segment's Display goes in front of the buffer, so chip "Antworten" with buffer "foo"
        // yields buffer "Antworten foo"; the segment's Id is not kept.
        var buffer = Buffer.Length is 0
            ? last.Display
            : last.Display + " " + Buffer;

        return new CommandLine(
            Segments.RemoveAt(Segments.Count - 1),
            buffer);
    }

    public CommandLine? Drop()
    {
        if (Segments.Count is 0)
            return null;

        return new CommandLine(Segments.RemoveAt(Segments.Count - 1), Buffer);
    }

    public string ToText()
    {
        var parts = Segments.Select(s => s.Display).ToList();
        if (Buffer.Length > 0)
            parts.Add(Buffer);
        return string.Join(" ", parts);
    }
}
