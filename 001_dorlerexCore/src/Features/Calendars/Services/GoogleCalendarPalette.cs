/*
 * Translates the background colour the Calendar API reports for a calendar into the colour
 * Google's own calendar shows for it. The API still answers with the 24 colours of its classic
 * calendar palette, while the calendar has drawn each of them in a stronger tone of its own since;
 * any other colour, a custom one included, passes through unchanged.
 */
namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>
/// The colours a Google calendar is drawn in, keyed by the colour the API reports for it.
/// </summary>
public static class GoogleCalendarPalette
{
    /// <summary>
    /// The classic palette's colours, in the API's colour id order, to the tones shown for them.
    /// Compared without case, since the API writes its digits in lower case.
    /// </summary>
    private static readonly Dictionary<string, string> ShownFor = new(StringComparer.OrdinalIgnoreCase)
    {
        ["#ac725e"] = "#795548",
        ["#d06b64"] = "#e67c73",
        ["#f83a22"] = "#d50000",
        ["#fa573c"] = "#f4511e",
        ["#ff7537"] = "#ef6c00",
        ["#ffad46"] = "#f09300",
        ["#42d692"] = "#009688",
        ["#16a765"] = "#0b8043",
        ["#7bd148"] = "#7cb342",
        ["#b3dc6c"] = "#c0ca33",
        ["#fbe983"] = "#e4c441",
        ["#fad165"] = "#f6bf26",
        ["#92e1c0"] = "#33b679",
        ["#9fe1e7"] = "#039be5",
        ["#9fc6e7"] = "#4285f4",
        ["#4986e7"] = "#3f51b5",
        ["#9a9cff"] = "#7986cb",
        ["#b99aff"] = "#b39ddb",
        ["#c2c2c2"] = "#616161",
        ["#cabdbf"] = "#a79b8e",
        ["#cca6ac"] = "#ad1457",
        ["#f691b2"] = "#d81b60",
        ["#cd74e6"] = "#8e24aa",
        ["#a47ae2"] = "#9e69af",
    };

    /// <summary>
    /// The colour Google shows for a calendar the API reports in <paramref name="serverColour"/>;
    /// a colour outside the classic palette, and null, come back as they are.
    /// </summary>
    public static string? Shown(string? serverColour) =>
        serverColour is not null && ShownFor.TryGetValue(serverColour.Trim(), out var shown) ? shown : serverColour;
}
