/*
 * Reads and writes setting values for the keys the catalogue knows, going through
 * SettingsCatalogue.Find to get the entry whose Kind fixes the value's shape. Toggles and ranges
 * go straight to the store. Choices are kept in one of three ways: as the number behind a step, as
 * a sender number resolved against the current accounts, or as a mapped name; each way has a
 * reader and a writer that must agree. Writes are checked against what the setting offers before
 * anything is stored, and report either Written with the value or Refused with a message.
 */
using dorlerex.Core.Common.Settings;
using dorlerex.Core.Features.Accounts.Services;
using System.Diagnostics;
using System.Linq;

namespace dorlerex.Core.Features.Settings;

/// <summary>
/// What a setting is worth, as a setting: its current value, and writing a new one down.
/// </summary>
public sealed class SettingsValues(ISettingsStore settings, AccountService accounts)
{
    private readonly ISettingsStore m_settings = settings;

    private readonly AccountService m_accounts = accounts;

    /// <summary>
    /// The current value of the named setting. Its kind fixes the shape, and so fixes where it is read from. A name the
    /// catalogue does not know has no value to be worth.
    /// </summary>
    public async Task<SettingValue?> ValueOfAsync(string key, CancellationToken cancellationToken = default)
    {
        var entry = SettingsCatalogue.Find(key);
        // Unknown keys return null; the pattern also binds a non-null name to read under.
        if (entry?.Key is not { } name) return null;

        // Range values are clamped on reading but not snapped to the step: with Min 0 and Max 100,
        // a 150 from the store reads as 100.
        return entry.Kind switch
        {
            SettingKind.Toggle toggle => new SettingValue.Toggle(m_settings.GetBool(name, toggle.Default)),
            SettingKind.Choice choice => new SettingValue.Choice(await ChosenAsync(name, choice, cancellationToken)),
            SettingKind.Range range => new SettingValue.Range(Math.Clamp(m_settings.GetInt(name, range.Default), range.Min, range.Max)),
            _ => throw new UnreachableException("No value for the kind of " + name),
        };
    }

    /// <summary>
    /// What the control behind a choice has to show on this run. The sender's picker's contents go away and come back,
    /// so what it offers is no longer what was built into the kind; each call asks again.
    /// </summary>
    public async Task<IReadOnlyList<SettingChoice>> ChoicesOfAsync(SettingKind.Choice choice, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(choice);

        // Only the sender's choices are fetched fresh from AccountService; every other choice
        // returns the list fixed in the catalogue.
        return choice.Storage is SettingChoiceStorage.Account
            ? SenderChoices.Of(await m_accounts.GetAccountsAsync(cancellationToken))
            : choice.Choices;
    }

    /// <summary>
    /// Writes a new value, checking it against what the setting has to offer, and saying what came of it: done, or
    /// refused and why.
    /// </summary>
    public async Task<SettingWrite> WriteAsync(string key, SettingValue value, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(value);

        var entry = SettingsCatalogue.Find(key);
        if (entry?.Key is not { } name) return new SettingWrite.Refused("Diese Einstellung gibt es nicht.");

        // A value of the wrong shape for the setting, such as a Toggle value for a Range key,
        // falls through to false and is refused like an unknown value.
        var written = (entry.Kind, value) switch
        {
            (SettingKind.Toggle, SettingValue.Toggle toggle) => WriteToggle(name, toggle),
            (SettingKind.Choice choice, SettingValue.Choice chosen) => await WriteChoiceAsync(name, choice, chosen, cancellationToken),
            (SettingKind.Range range, SettingValue.Range number) => WriteRange(name, range, number),
            _ => false,
        };
        return written ? new SettingWrite.Written(value) : new SettingWrite.Refused(SettingWriteText.UnknownValue(entry.Label));
    }

    private async Task<string> ChosenAsync(string key, SettingKind.Choice choice, CancellationToken cancellationToken)
    {
        return choice.Storage switch
        {
            SettingChoiceStorage.Steps steps => StepChosen(key, choice, steps),

            SettingChoiceStorage.Account => await SenderChosenAsync(key, cancellationToken),

            SettingChoiceStorage.Names names => NameChosen(key, choice, names),

            _ => throw new UnreachableException("No reading for the storage of " + key),
        };
    }

    private string StepChosen(string key, SettingKind.Choice choice, SettingChoiceStorage.Steps steps)
    {
        // DefaultId was written by the catalogue's invariant-culture Number, so this parse matches
        // it.
        var fallback = int.Parse(choice.DefaultId, System.Globalization.CultureInfo.InvariantCulture);
        var stored = m_settings.GetInt(key, fallback);
        // The stored number is a value such as 10, not a position; IndexOf turns it into the index
        // into Choices.
        return choice.Choices[steps.IndexOf(stored)].Id;
    }

    private async Task<string> SenderChosenAsync(string key, CancellationToken cancellationToken)
    {
        var accounts = await m_accounts.GetAccountsAsync(cancellationToken);

        // 0 is the fallback passed to GetInt; which sender a number picks is decided by
        // SenderChoices.IndexOf against the accounts fetched just above.
        var stored = m_settings.GetInt(key, 0);
        return SenderChoices.Of(accounts)[SenderChoices.IndexOf(stored, accounts)].Id;
    }

    private string NameChosen(string key, SettingKind.Choice choice, SettingChoiceStorage.Names names)
    {
        var stored = m_settings.GetString(key, null);

        // A choice matches when its mapped name equals what the store returns, null included. For
        // the theme, null matches "auto", "Dark" gives "dark", and any other string falls back to
        // DefaultId.
        return choice.Choices.FirstOrDefault(option => names.NameOf[option.Id] == stored)?.Id
            ?? choice.DefaultId;
    }

    private bool WriteToggle(string key, SettingValue.Toggle toggle)
    {
        // Any bool is a valid toggle value, so this write is never refused.
        m_settings.SetBool(key, toggle.On);
        return true;
    }

    private async Task<bool> WriteChoiceAsync(string key, SettingKind.Choice choice, SettingValue.Choice chosen, CancellationToken cancellationToken)
    {
        // The check goes against what the control shows on this run, which for the sender's picker is the current accounts.
        if (!(await ChoicesOfAsync(choice, cancellationToken)).Any(option => option.Id == chosen.Id)) return false;

        switch (choice.Storage)
        {
            case SettingChoiceStorage.Steps or SettingChoiceStorage.Account:
                // The id, already found among the offered choices, is parsed back to the number it
                // stands for and stored as that number.
                m_settings.SetInt(key, int.Parse(chosen.Id, System.Globalization.CultureInfo.InvariantCulture));
                break;

            case SettingChoiceStorage.Names names when names.NameOf[chosen.Id] is { } name:
                m_settings.SetString(key, name);
                break;

            // A choice with nothing to store it as is the app's default for it, so the stored value goes.
            case SettingChoiceStorage.Names:
                m_settings.Remove(key);
                break;

            default:
                throw new UnreachableException("No writing for the storage of " + key);
        }
        return true;
    }

    private bool WriteRange(string key, SettingKind.Range range, SettingValue.Range number)
    {
        // With Min 0, Max 100 and Step 10, a value of 70 is stored, while 75 (remainder 5) and 110
        // are refused.
        if (number.Value < range.Min || number.Value > range.Max || (number.Value - range.Min) % range.Step != 0) return false;

        m_settings.SetInt(key, number.Value);
        return true;
    }
}
