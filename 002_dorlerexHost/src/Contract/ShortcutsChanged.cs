namespace dorlerex.Host.Contract;

/// <summary>
/// The keyboard shortcuts have changed, so whatever shows them reads them again. Like
/// <see cref="AliasesChanged"/> it carries nothing.
/// </summary>
public sealed record ShortcutsChanged;
