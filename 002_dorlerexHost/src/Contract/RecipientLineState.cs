namespace dorlerex.Host.Contract;

/// <summary>Addresses for one recipient field and its editing/chip-selection state.</summary>
public sealed record RecipientLineState(IReadOnlyList<string> Addresses, int EditAt, int? Selected);
