/*
 * Describes the settings screen as sections holding groups of rows, with the current values sent
 * beside that layout as a flat list of key and value pairs; each value is JSON tagged by "kind".
 */
namespace dorlerex.Host.Contract;

using System.Collections.Generic;
using System.Text.Json.Serialization;

public sealed record SettingsGroupView(string Heading, IReadOnlyList<SettingRowView> Rows);

public sealed record SettingsSectionView(string Id, string Title, IReadOnlyList<SettingsGroupView> Groups);

public sealed record SettingsView(IReadOnlyList<SettingsSectionView> Sections, IReadOnlyList<SettingValueEntry> Values);

public sealed record SettingValueEntry(string Key, SettingValueView Value);

/// <summary>
/// With System.Text.Json, reading a "kind" other than toggle, choice or range throws a
/// JsonException.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Toggle), "toggle")]
[JsonDerivedType(typeof(Choice), "choice")]
[JsonDerivedType(typeof(Range), "range")]
public abstract record SettingValueView
{
    public sealed record Toggle(bool On) : SettingValueView;

    public sealed record Choice(string Id) : SettingValueView;

    public sealed record Range(int Value) : SettingValueView;
}
