namespace dorlerex.Host.Contract;

/// <summary>One recipient field's state after an edit.</summary>
public sealed record RecipientLineAnswer(
    IReadOnlyList<string> Addresses,
    int EditAt,
    int? Selected,
    string Text,
    string Editing,
    int? Reached,
    bool WantsHelp,
    IReadOnlyList<RecipientChipView> Before,
    IReadOnlyList<RecipientChipView> After);
