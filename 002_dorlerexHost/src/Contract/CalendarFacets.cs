/*
 * Holds calendar list rows and grid layout as plain records for the host contract.
 */
namespace dorlerex.Host.Contract;

/// <summary>
/// A calendar grid's layout: its OpenTop value and an ordered list of bands.
/// </summary>
public sealed record CalendarGridView(
    double OpenTop,
    IReadOnlyList<string> Bands);

/// <summary>One listed calendar, as the reader ticks it on or off.</summary>
public sealed record CalendarListEntryView(int Id, string Name, string Colour, bool Visible);
