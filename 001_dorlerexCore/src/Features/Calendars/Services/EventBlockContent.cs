/*
 * Picks how much of an event block fits in a given height, using fixed pixel sizes. Below the
 * padding, one title line, a gap and the time row, the time is not stacked and one title line
 * shows. Otherwise the place row is added when there is a place and it fits, and then a second
 * title line if one more still fits.
 */
namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>What an event block shows in the height it fills.</summary>
/// <param name="StacksTime">The event's own time in a line of its own, above the title.</param>
/// <param name="TitleLines">How many lines of the title fit.</param>
/// <param name="ShowsPlace">The event's place in a line of its own, below the title.</param>
public readonly record struct EventBlockFit(bool StacksTime, int TitleLines, bool ShowsPlace);

public static class EventBlockContent
{
    public static EventBlockFit For(double height, bool hasPlace)
    {
        var occupied = Padding + TitleLine + RowGap + TimeRow;
        if (height < occupied)
        {
            return new(StacksTime: false, TitleLines: 1, ShowsPlace: false);
        }

        var showsPlace = hasPlace && height >= occupied + RowGap + PlaceRow;
        if (showsPlace)
        {
            occupied += RowGap + PlaceRow;
        }

        // For example, height 60 with a place: 43 plus 19 is 62, too tall for the place. 43 plus
        // 16 is 59, so two title lines fit.
        var titleLines = height >= occupied + TitleLine ? 2 : 1;
        return new(StacksTime: true, titleLines, showsPlace);
    }

    const double Padding = 8;
    const double TitleLine = 16;
    const double TimeRow = 15;
    const double PlaceRow = 15;
    const double RowGap = 4;
}
