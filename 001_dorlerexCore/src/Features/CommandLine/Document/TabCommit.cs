/*
 * Turns the word before the caret into resolved segments. Commit cuts the buffer at the clamped
 * caret and resolves the last word before it. It then rebuilds the line as earlier text, resolved
 * segments, and the remaining buffer, with the caret at 0.
 */
namespace dorlerex.Core.Features.CommandLine.Document;

public sealed record TabCommit(CommandLine Line, int Caret);

public static class TabCommitService
{
    public static TabCommit? Commit(
        CommandLine line,
        int caret,
        SegmentResolver resolve,
        Func<string, IReadOnlyList<CommandSegment>, bool>? namesHead = null)
    {
        var buffer = line.Buffer;
        var cursor = Math.Clamp(caret, 0, buffer.Length);
        var typed = buffer[..cursor];
        var after = buffer[cursor..].TrimStart();

        // Only spaces split words: typed "mail rep" gives "rep", and blank text gives no word and
        // no commit.
        var (wordStart, wordEnd) = LastWordBounds(typed);
        if (wordStart == wordEnd)
            return null;

        var resolved = resolve(line, typed[wordStart..wordEnd]);

        if (resolved is null || resolved.Count == 0)
            return null;

        var kept = typed[..wordStart].Trim();
        // Earlier text becomes a raw segment unless namesHead is given and returns true, in which
        // case that text is dropped.
        var header =
            kept.Length > 0 &&
            namesHead?.Invoke(kept, resolved) is null or false
                ? line.Add(CommandSegment.RawText(kept))
                : line;

        return new TabCommit(header.AddRange(resolved).WithBuffer(after), 0);
    }

    public static int FirstWordEnd(string text)
    {
        // Returns the index of the first space after leading whitespace, the text length if there
        // is none, or 0 for blank text.
        var start = text.Length - text.TrimStart().Length;
        return start == text.Length ? 0 :
            text.IndexOf(' ', start) is var space and >= 0 ? space : text.Length;
    }

    private static (int Start, int End) LastWordBounds(string text)
    {
        var end = text.TrimEnd().Length;
        return end is 0 ? (0, 0) : (text.LastIndexOf(' ', end - 1) + 1, end);
    }
}
