/*
 * Derives what to show for a sender string: a display name, initials and a colour hue, all built
 * from the same Display result.
 */
namespace dorlerex.Core.Common.Mail;

public static class SenderNames
{
    private static readonly char[] NameSeparators = { ' ', '.', '_', '-' };

    public static string Display(string from)
    {
        if (String.IsNullOrWhiteSpace(from))
        {
            return String.Empty;
        }
        
        var quote = from.IndexOf('<');
        if (quote > 0)
        {
            return from[..quote].Trim().Trim('"');
        }

        var at = from.IndexOf('@');
        return at > 0 ? from[..at] : from.Trim();
    }

    public static string Named(string from)
    {
        var display = Display(from);
        return display.Length > 0 ? display : from ?? String.Empty;
    }

    public static string Initials(string from)
    {
        var words = Display(from).Split(NameSeparators, StringSplitOptions.RemoveEmptyEntries);
        // "Ann Lee" gives "AL", "ann" gives "AN", and an empty name gives "?".
        return words.Length switch
        {
            0 => "?",
            1 => words[0][..Math.Min(2, words[0].Length)].ToUpperInvariant(),
            _ => $"{words[0][0]}{words[^1][0]}".ToUpperInvariant(),
        };
    }

    public static int Hue(string from)
    {
        var hash = 0;
        foreach (var c in Display(from))
        {
            // The modulo keeps hash within 0..359: "Al" gives 65, then (65*31+108) % 360 = 323.
            hash = (hash * 31 + c) % 360;
        }

        return Math.Abs(hash);
    }
}
