/*
 * Settings-screen rows form a closed record hierarchy that System.Text.Json serializes
 * polymorphically, writing a "kind" property that names the subtype so the receiver can tell row
 * shapes apart.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace dorlerex.Host.Contract;

/// <summary>
/// Each subtype needs its own entry with a unique kind value, or serializing it as SettingRowView
/// throws.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(SettingRowView.Toggle), "toggle")]
[JsonDerivedType(typeof(SettingRowView.Choice), "choice")]
[JsonDerivedType(typeof(SettingRowView.Range), "range")]
[JsonDerivedType(typeof(SettingRowView.Note), "note")]
[JsonDerivedType(typeof(SettingRowView.Slot), "slot")]
public abstract record SettingRowView {
    public sealed record Toggle (string Key, string? Label, string? Hint) : SettingRowView;

    public sealed record Choice (string Key, string? Label, string? Hint, SettingChoiceStyle Style, IReadOnlyList<SettingChoiceView> Choices) : SettingRowView;

    /// <summary>
    /// Min, Max and Step are passed through unchecked; nothing here orders or validates them.
    /// </summary>
    public sealed record Range (string Key, string? Label, string? Hint, int Min, int Max, int Step) : SettingRowView;

    public sealed record Note (string Label, string Text) : SettingRowView;

    public sealed record Slot (string Id) : SettingRowView;
}
