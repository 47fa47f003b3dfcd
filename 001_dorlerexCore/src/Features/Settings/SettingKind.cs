/*
 * Models each settings entry as one of five nested value records, so callers can pattern-match
 * over a fixed set of kinds.
 */
using System;
using System.Collections.Generic;

namespace dorlerex.Core.Features.Settings;

public abstract record SettingKind
{
    /// <summary>
    /// Private, so only the records nested here can derive from this type.
    /// </summary>
    private SettingKind()
    {
    }

    public sealed record Toggle(bool Default) : SettingKind;

    public sealed record Choice(
        IReadOnlyList<SettingChoice> Choices,
        SettingChoiceStyle Style,
        string DefaultId,
        SettingChoiceStorage Storage
    ) : SettingKind;

    public sealed record Range(int Min, int Max, int Step, int Default) : SettingKind;

    public sealed record Note(string Text) : SettingKind;

    public sealed record Slot(string Id) : SettingKind;
}
