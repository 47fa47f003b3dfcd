namespace dorlerex.Host.Contract;

/// <summary>
/// How one event block fits its space: what it stacks, and what it
/// leaves out when it must.
/// </summary>
/// <param name="StacksTime">
/// Whether the time is written on a line of its own, at the top of the
/// block.
/// </param>
/// <param name="TitleLines">
/// How many of the block's lines the title is allowed.
/// </param>
/// <param name="ShowsPlace">
/// Whether the event's place is shown.
/// </param>
public sealed record CalendarBlockFit(
    bool StacksTime,
    int TitleLines,
    bool ShowsPlace
);
