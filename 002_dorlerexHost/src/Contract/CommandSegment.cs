namespace dorlerex.Host.Contract;

/// <summary>One part of the text the command line has accepted, and what it stands for.</summary>
public sealed record CommandSegment(CommandSegmentKind Kind, string Display, string? Id);
