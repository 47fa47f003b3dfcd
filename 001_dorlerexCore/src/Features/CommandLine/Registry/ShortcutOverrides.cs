/*
 * Keeps per-command keyboard gesture overrides in the settings store, each as a JSON array of
 * strings. Set writes or replaces one entry, Reset removes one, ResetAllAsync removes all, and All
 * reads every entry under the prefix back into a dictionary. An entry that does not parse is
 * logged and skipped, so one bad value never hides the rest.
 */
using System.Text.Json;
using dorlerex.Core.Common.Settings;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// The gestures a command answers to when they differ from what it was given: what it is changed to
/// and taken back from. A command given none of its own answers to the gestures it was given instead.
/// </summary>
public sealed class ShortcutOverrides
{
    private readonly ISettingsStore m_settings;
    private readonly ILogger<ShortcutOverrides> m_logger;

    public ShortcutOverrides(ISettingsStore settings, ILogger<ShortcutOverrides> logger)
    {
        m_settings = settings;
        m_logger = logger;
    }

    /// <summary>
    /// The gestures changed to, keyed by the name of the command they belong to. A stored value that is
    /// not gestures at all is left out, and the command keeps the ones it was given.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> All()
    {
        // Ordinal keys keep command ids case-sensitive, so ids differing only in case stay
        // separate entries.
        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var (key, value) in m_settings.ReadPrefix(ShortcutsPath))
        {
            // Strips the prefix from the stored key, so a key of shortcuts.archive gives the
            // command id archive.
            var commandId = key[ShortcutsPath.Length..];
            if (Gestures(value) is { } gestures)
                result[commandId] = gestures;
            else
                m_logger.LogWarning("The gestures stored for {CommandId} are not a list of texts; left out", commandId);
        }
        return result;
    }

    /// <summary>Change the gestures a command answers to, whatever they were before.</summary>
    public void Set(string commandId, IReadOnlyList<string> gestures)
    {
        ArgumentException.ThrowIfNullOrEmpty(commandId);
        ArgumentNullException.ThrowIfNull(gestures);

        // An empty list is stored as [] and read back by All as an empty list rather than left
        // out.
        m_settings.SetString(SettingsKeys.Shortcuts(commandId), JsonSerializer.Serialize(gestures));
    }

    /// <summary>Take the change of gestures a command carries back, so it answers to what it was given again.</summary>
    public void Reset(string commandId)
    {
        ArgumentException.ThrowIfNullOrEmpty(commandId);

        m_settings.Remove(SettingsKeys.Shortcuts(commandId));
    }

    /// <summary>Take the change of gestures every command carries back, so each answers to what it was given again.</summary>
    public Task ResetAllAsync() =>
        m_settings.RemovePrefixAsync(ShortcutsPath);

    /// <summary>
    /// The gestures a value written for one is, or null when it is not gestures at all: a collection
    /// carrying nulls rather than texts is not taken for what a command answers to.
    /// </summary>
    private static IReadOnlyList<string>? Gestures(string value)
    {
        string[]? gestures;
        try
        {
            gestures = JsonSerializer.Deserialize<string[]>(value);
        }
        catch (JsonException)
        {
            // Text that is not JSON, or JSON that is not an array of strings, counts as not
            // gestures.
            return null;
        }

        // A stored JSON null gives a null array, and an array such as ["a", null] fails the
        // element check; both yield null. Otherwise a new array is returned.
        return gestures is not null && Array.TrueForAll(gestures, gesture => gesture is not null)
            ? Array.ConvertAll(gestures, gesture => gesture)
            : null;
    }

    private const string ShortcutsPath = "shortcuts.";
}
