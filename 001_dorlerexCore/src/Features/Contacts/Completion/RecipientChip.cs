namespace dorlerex.Core.Features.Contacts.Completion;

/// <summary>
/// One recipient shown as a chip: its place in the list, the text as typed, how it is displayed, whether it reads as a
/// complete address, and whether it is selected.
/// </summary>
/// <seealso cref="AddressEntry"/>
public sealed record RecipientChip(int Index, string Text, string Display, bool IsAddress, bool IsSelected);
