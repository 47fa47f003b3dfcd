/*
 * Rebuilds a recipient line from the state the interface sends, applies one named gesture through
 * the core RecipientLine, and returns the resulting line as a RecipientLineAnswer. Apply either
 * parses typed text directly or rebuilds the line first, and both paths end in Answer, which also
 * reports the chips before and after the edit point and whether the editing text asks for
 * completion help.
 */
using dorlerex.Core.Features.Contacts.Completion;
using dorlerex.Host.Contract;

namespace dorlerex.Host.Mapping;

/// <summary>
/// Edits one recipient line off the wire and hands back what it is now. The constructors clamp and nothing here checks a
/// rule that is theirs.
/// </summary>
public static class RecipientLineMapper
{
    /// <summary>
    /// Applies one named gesture to the line — or, for <c>read</c> and <c>seed</c>, parses a whole piece of typed text
    /// into one — and returns the line it leaves. <c>line</c> is the line being edited; the two that work on typed text do
    /// not send it.
    /// </summary>
    public static RecipientLineAnswer Apply(string op, RecipientLineState? line, string? text, int? number)
    {
        // Reading and seeding are the two gestures that take typed text and have nothing to edit, so they are decided
        // before the line is asked for.
        switch (op)
        {
            case "read":
                // A missing number reads as 0 before it reaches RecipientLine.Read.
                return Answer(RecipientLine.Read(text ?? string.Empty, number ?? 0));
            case "seed":
                // Seeding reads with int.MaxValue as the number and then commits the result at
                // once, where read returns the parsed line uncommitted.
                return Answer(RecipientLine.Read(text ?? string.Empty, int.MaxValue).Committed());
        }

        // The edit position is clamped into the address range before the core line is built: with
        // three addresses an EditAt of 7 becomes 2 and -1 becomes 0. With no addresses,
        // Math.Max(0, -1) keeps the range at 0..0, so Math.Clamp is never given a minimum above
        // its maximum.
        var by = line is null
            ? throw new ArgumentException($"The gesture {op} needs a line.", nameof(line))
            : new RecipientLine(line.Addresses, Math.Clamp(line.EditAt, 0, Math.Max(0, line.Addresses.Count - 1)), line.Selected);

        // Missing numbers take per-gesture defaults: -1 for without and reopen, 1 for step. Null
        // text edits as empty. An unknown op throws ArgumentException, as a null line already did
        // above.
        var next = op switch
        {
            "without" => by.Without(number ?? -1),
            "reopen" => by.Reopened(number ?? -1),
            "edit" => by.WithEditing(text ?? string.Empty),
            "commit" => by.Committed(),
            "step" => by.Stepped(number ?? 1),
            "deselect" => by.Deselected,
            _ => throw new ArgumentException($"Unknown gesture {op}.", nameof(op))
        };

        return Answer(next);
    }

    /// <summary>
    /// Reads one line out onto the wire, and of its editing text whether it is somebody searching — the one question the
    /// popup asks without typing the rule a second time.
    /// </summary>
    private static RecipientLineAnswer Answer(RecipientLine line) => new(
        line.Addresses,
        line.EditAt,
        line.Selected,
        line.Text,
        line.Editing,
        line.ReachedChip,
        AddressEntry.WantsHelp(line.Editing),
        [.. line.Before.Select(Chip)],
        [.. line.After.Select(Chip)]);

    private static RecipientChipView Chip(RecipientChip chip) =>
        new(chip.Index, chip.Text, chip.Display, chip.IsAddress, chip.IsSelected);
}
