/*
 * Converts between core settings records and their contract views in both directions. ToView
 * builds the whole settings window: sections, groups and rows keep their given order, each row
 * goes through ToRow, which dispatches on key and kind and takes choice options from the supplied
 * map, and the current values are projected separately through the single-value ToView. ToValue
 * carries a value sent back from the interface into core form. ToAnswer turns a write's outcome
 * into Written, with the stored value re-projected, or into Refused with its message. Every switch
 * ends in a throwing arm, so an unmapped form or kind fails instead of being dropped.
 */
using dorlerex.Core.Features.Settings;
using dorlerex.Host.Contract;
using SettingChoiceStyle = dorlerex.Host.Contract.SettingChoiceStyle;

namespace dorlerex.Host.Mapping;

/// <summary>
/// Carries the settings window's one whole between core's records and the contract's, and back again. Each mapper here
/// projects and checks nothing.
/// </summary>
public static class SettingsMapper
{
    /// <summary>
    /// Carries the whole window on the wire: every section and every row of it in catalogue order, and the current form of
    /// each key. A choice gets its options from <paramref name="choicesOf"/>, handed in already keyed by setting.
    /// </summary>
    public static SettingsView ToView(IReadOnlyList<SettingsCatalogueSection> sections, IReadOnlyDictionary<string, IReadOnlyList<SettingChoice>> choicesOf, IReadOnlyList<(string Key, SettingValue Value)> values)
    {
        // All three inputs are checked up front, so a null argument throws ArgumentNullException
        // before any section is projected. The collection spreads below run eagerly, so any later
        // failure in ToRow also surfaces inside this call rather than when the view is read.
        ArgumentNullException.ThrowIfNull(sections);
        ArgumentNullException.ThrowIfNull(choicesOf);
        ArgumentNullException.ThrowIfNull(values);

        // The rows and the values are projected independently: nothing here joins them, so a value
        // whose key has no row, or a row with no value, passes through as it is. A choice row
        // needs its key present in choicesOf, because the indexer throws KeyNotFoundException
        // otherwise. Rows without a key must be Note or Slot, and a keyed Note or an unkeyed
        // Toggle falls to ToRow's throwing default arm. For example, a section with two groups of
        // three rows gives one SettingsSectionView holding two group views of three row views
        // each.
        return new SettingsView(
            [.. sections.Select(section => new SettingsSectionView(
                section.Id,
                section.Title,
                [.. section.Groups.Select(group => new SettingsGroupView(
                    group.Heading,
                    [.. group.Rows.Select(row => ToRow(row, choicesOf))]))]))],
            [.. values.Select(entry => new SettingValueEntry(entry.Key, ToView(entry.Value)))]);
    }

    /// <summary>
    /// Carries one key's current form between the record and the wire.
    /// </summary>
    public static SettingValueEntry ToEntry(string key, SettingValue value) => new(key, ToView(value));

    /// <summary>
    /// Reads one setting's current form off core's record, in the same three parts the wire's value union names:
    /// toggle, choice and range. A form the contract has no word for throws
    /// <see cref="System.Diagnostics.UnreachableException"/>.
    /// </summary>
    public static SettingValueView ToView(SettingValue value) => value switch
    {
        SettingValue.Toggle toggle => new SettingValueView.Toggle(toggle.On),
        SettingValue.Choice choice => new SettingValueView.Choice(choice.Id),
        SettingValue.Range range => new SettingValueView.Range(range.Value),
        _ => throw new System.Diagnostics.UnreachableException($"No wire form for {value}"),
    };

    /// <summary>
    /// Carries one wire value back to the form core writes, part for part; a form core has no word for throws.
    /// </summary>
    public static SettingValue ToValue(SettingValueView value) => value switch
    {
        SettingValueView.Toggle toggle => new SettingValue.Toggle(toggle.On),
        SettingValueView.Choice choice => new SettingValue.Choice(choice.Id),
        SettingValueView.Range range => new SettingValue.Range(range.Value),
        _ => throw new System.Diagnostics.UnreachableException($"No engine form for {value}"),
    };

    /// <summary>
    /// Reads the engine's choice style as the contract's, name by name, the default arm naming a style the contract has
    /// not grown.
    /// </summary>
    private static SettingChoiceStyle ToStyle(dorlerex.Core.Features.Settings.SettingChoiceStyle style) => style switch
    {
        dorlerex.Core.Features.Settings.SettingChoiceStyle.List => SettingChoiceStyle.List,
        dorlerex.Core.Features.Settings.SettingChoiceStyle.Tiles => SettingChoiceStyle.Tiles,
        dorlerex.Core.Features.Settings.SettingChoiceStyle.ListBelow => SettingChoiceStyle.ListBelow,
        _ => throw new System.Diagnostics.UnreachableException($"No wire form for {style}"),
    };

    /// <summary>
    /// Carries one typed write's outcome back off core's sealed answer into the contract's, with the same name behind it.
    /// </summary>
    public static SettingSetAnswer ToAnswer(string key, SettingWrite write) => write switch
    {
        SettingWrite.Written written => new SettingSetAnswer.Written(key, ToView(written.Value)),
        SettingWrite.Refused refused => new SettingSetAnswer.Refused(refused.Message),
        _ => throw new System.Diagnostics.UnreachableException($"No wire form for {write}"),
    };

    /// <summary>
    /// Carries one catalogue row onto the wire, in its own part: a toggle with its key, a choice with its key, style and the
    /// options the handed map holds for it, a range with its key and bounds; and, for a row without a key, a note with its
    /// text or a slot with its id. Any other row throws.
    /// </summary>
    private static SettingRowView ToRow(SettingEntry row, IReadOnlyDictionary<string, IReadOnlyList<SettingChoice>> choicesOf) => row switch
    {
        { Key: null, Kind: SettingKind.Note note } => new SettingRowView.Note(row.Label, note.Text),
        { Key: null, Kind: SettingKind.Slot slot } => new SettingRowView.Slot(slot.Id),
        { Key: { } key, Kind: SettingKind.Toggle } => new SettingRowView.Toggle(key, row.Label, row.Hint),
        { Key: { } key, Kind: SettingKind.Choice choice } => new SettingRowView.Choice(
            key,
            row.Label,
            row.Hint,
            ToStyle(choice.Style),
            [.. choicesOf[key].Select(option => new SettingChoiceView(option.Id, option.Label))]),
        { Key: { } key, Kind: SettingKind.Range range } => new SettingRowView.Range(key, row.Label, row.Hint, range.Min, range.Max, range.Step),
        _ => throw new System.Diagnostics.UnreachableException($"No row for the kind of {row.Key}"),
    };
}
