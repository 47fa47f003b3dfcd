/*
 * Keeps a recipient field as an immutable list of addresses, the index of the one being typed and
 * an optional selected chip. Every edit (removing, reopening, pasting, committing) joins the
 * addresses back into text and rereads it through Read. Dropping empty and repeated entries and
 * placing the cursor therefore happen in one place. The chip lists for each side of the typing
 * field are built on demand from the current state. Stepped moves only the selection and never
 * changes the addresses.
 */
namespace dorlerex.Core.Features.Contacts.Completion;

/// <summary>
/// One recipient line of the mail window. The addresses are the unit of
/// keyboard work: a chip is backspaced or opened like any other word.
/// </summary>
public sealed record RecipientLine(
    IReadOnlyList<string> Addresses,
    int EditAt,
    int? Selected)
{
    /// <summary>
    /// Joins addresses into Text, and Committed appends it to start an empty trailing address.
    /// </summary>
    const string Separator = ", ";

    /// The line as one field of text.
    public string Text => string.Join(Separator, Addresses);

    /// The address being typed, which the completer reads and the line
    /// writes back.
    public string Editing => Addresses[EditAt];

    /// Addresses before the one being typed, in order, for the chips in
    /// front of the field.
    public IReadOnlyList<RecipientChip> Before => Chips(0, EditAt);

    /// Addresses after it, for the chips behind the field.
    public IReadOnlyList<RecipientChip> After => Chips(EditAt + 1, Addresses.Count);

    /// The chip handed to when the cursor stands at the start of the field
    /// with keyboard focus: a selection in progress wins, otherwise the
    /// chip in front of it. Null when there is none.
    public int? ReachedChip => Selected ?? (EditAt > 0 ? EditAt - 1 : null);

    /// The line without a selection, because something other than
    /// stepping has decided what happens next.
    public RecipientLine Deselected => this with {Selected = null};

    /// Reads a line of text into its addresses. Empty and repeated
    /// addresses are dropped, except the one at the cursor.
    public static RecipientLine Read(string text, int editAt)
    {
        // Example: parts a@x, empty, a@x, b@y with editAt 1 give a@x, empty, b@y with the cursor
        // at 1. The empty part is kept because it is the cursor's, and the second a@x is dropped
        // as a repeat of the first.
        var parts = Core.Features.Mail.Services.AddressListBoundary.Split(text);
        // The cursor is clamped to a valid part index, so a negative index lands on the first part
        // and one past the end on the last.
        var line = Math.Clamp(editAt, 0, parts.Count - 1);
        var addresses = new List<string>(parts.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var at = 0;
        foreach (var index in Enumerable.Range(0, parts.Count))
        {
            var address = parts[index].Trim();
            var isLine = index == line;
            // The cursor's part skips this check, so it stays even when empty or a repeat, and its
            // identity is never added to seen.
            if (!isLine && (address.Length == 0 || !seen.Add(Identity(address))))
                continue;
            if (isLine)
                at = addresses.Count;
            addresses.Add(address);
        }
        return new RecipientLine(addresses, at, null);
    }

    /// The line with the address at the index removed. Removing the line
    /// being typed would leave nothing to type into, so it is left alone;
    /// the chip beside it is the one a backspace takes.
    public RecipientLine Without(int index)
    {
        if (index < 0 || index >= Addresses.Count || index == EditAt)
            return this;
        var remaining = Addresses.Where((_, at) => at != index);
        // Removing an address before the cursor shifts the cursor down by one; removing one after
        // it leaves the index as it is.
        var editAt = index < EditAt ? EditAt - 1 : EditAt;
        return Read(string.Join(Separator, remaining), editAt);
    }

    /// The same recipients with the cursor moved, so one of them can be
    /// retyped.
    public RecipientLine Reopened(int index)
    {
        if (index < 0 || index >= Addresses.Count)
            return this;
        // Read turns the index into a position in the rebuilt list, and the previous typing
        // address is dropped there if it is empty or a repeat.
        return Read(Text, index);
    }

    /// The line with the address being typed holding the given text, which
    /// may be a completed address or a pasted list. The cursor moves past
    /// every address gained, so a pasted list leaves it at its end.
    public RecipientLine WithEditing(string typed)
    {
        ArgumentNullException.ThrowIfNull(typed);
        var addresses = Addresses.Select((address, at) => at == EditAt ? typed : address);
        // Typed text that splits into three parts adds two addresses, so the cursor moves from
        // EditAt to EditAt plus two, onto the last pasted address.
        var added = Core.Features.Mail.Services.AddressListBoundary.Split(typed).Count - 1;
        return Read(string.Join(Separator, addresses), EditAt + added);
    }

    /// The line with an address completed, a separator after it and the
    /// cursor behind it. An incomplete address is left as it is.
    public RecipientLine Committed()
    {
        if (!AddressEntry.IsComplete(Editing))
            return this;
        // Appending the separator creates an empty part at index Addresses.Count; with a@x and b@y
        // that is index 2, a fresh empty address to type into.
        return Read(Text + Separator, Addresses.Count);
    }

    /// The line with the selection an address to either side of the current
    /// one, or unchanged at the ends of the line where nothing is there to
    /// step to.
    public RecipientLine Stepped(int by)
    {
        // Only the sign of by counts, and zero steps forward. With three addresses and EditAt 2,
        // stepping back selects 1, then 0; stepping forward from 1 reaches EditAt and clears the
        // selection.
        var to = (Selected ?? EditAt) + (by < 0 ? -1 : 1);
        if (to < 0 || to >= Addresses.Count)
            return this;
        return this with {Selected = to == EditAt ? null : to};
    }

    /// <summary>
    /// Math.Max turns a range whose end lies before its start into zero chips, since
    /// Enumerable.Range throws on a negative count.
    /// </summary>
    IReadOnlyList<RecipientChip> Chips(int from, int until) =>
        Enumerable
            .Range(from, Math.Max(0, until - from))
            .Select(index => Chip(index, Addresses[index], index == Selected))
            .ToList();

    /// The address part that decides whether two recipients are the same.
    static string Identity(string address) =>
        Core.Features.Mail.Services.MailAddresses.Parse(address).FirstOrDefault()?.Address
        ?? address;

    /// <summary>
    /// A chip shows the parsed display name when there is one, otherwise the raw address, and
    /// records whether the address is complete and whether it is selected.
    /// </summary>
    static RecipientChip Chip(int index, string address, bool selected) =>
        new(index, address,
            Core.Features.Mail.Services.MailAddresses.Parse(address).FirstOrDefault()?.Name
            ?? address,
            AddressEntry.IsComplete(address), selected);
}
