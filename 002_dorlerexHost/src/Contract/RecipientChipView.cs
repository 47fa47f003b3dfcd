namespace dorlerex.Host.Contract;

/// <summary>One chip: its position, what it holds, its display text, and whether it is complete and selected.</summary>
public sealed record RecipientChipView(int Index, string Text, string Display, bool Complete, bool Selected);
