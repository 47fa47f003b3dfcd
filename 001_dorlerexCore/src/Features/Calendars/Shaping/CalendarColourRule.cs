/*
 * Picks a block colour for a calendar. The server colour, after passing through
 * GoogleCalendarPalette.Shown, wins when it parses and is normalised to upper-case "#RRGGBB".
 * Otherwise a fixed six-entry palette is indexed by the calendar id.
 */
using System.Buffers;

using dorlerex.Core.Features.Calendars.Services;

namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
/// The rule for colouring a calendar's blocks.
/// </summary>
public static class CalendarColourRule
{
    // The server's colour wins when it reads as a hex colour; otherwise the calendar's id picks one from the palette.
    public static string For(string? serverColour, int calendarId)
    {
        // Math.Abs is applied after the remainder, so negative ids stay in range. For example, id
        // -7 gives -7 % 6 = -1, which is index 1, and id 14 gives index 2.
        return Read(serverColour) ?? Palette[Math.Abs(calendarId % Palette.Length)];
    }

    // Reads the shown colour as "#RGB" or "#RRGGBB", expanding the short form and upper-casing the digits; anything else
    // reads as no colour.
    private static string? Read(string? serverColour)
    {
        var shown = GoogleCalendarPalette.Shown(serverColour);

        if (string.IsNullOrWhiteSpace(shown) || shown[0] != '#' || !IsHex(shown.AsSpan(1)))
            return null;

        // For example, "#a1c" becomes "#AA11CC". A five-digit value passes the hex check but falls
        // to the default arm and reads as null.
        var digits = shown[1..].ToUpperInvariant();

        return digits.Length switch
        {
            3 => $"#{digits[0]}{digits[0]}{digits[1]}{digits[1]}{digits[2]}{digits[2]}",
            6 => "#" + digits,
            _ => null,
        };
    }

    // At least one digit, and nothing but hex digits.
    private static bool IsHex(ReadOnlySpan<char> digits) =>
        !digits.IsEmpty && !digits.ContainsAnyExcept(HexDigits);

    private static readonly string[] Palette =
    [
        "#3B6BF0", "#12A150", "#F2A007", "#E5484D", "#7A5CFF", "#0EA5B5",
    ];

    private static readonly SearchValues<char> HexDigits = SearchValues.Create("0123456789abcdefABCDEF");
}
