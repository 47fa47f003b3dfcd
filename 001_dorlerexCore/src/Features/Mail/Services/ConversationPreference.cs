/*
 * Reads the conversation-listing flag from settings, and an explicit per-call choice overrides it.
 * When a choice is given, the store is never read, so a null store throws only when the stored
 * value is needed.
 */
namespace dorlerex.Core.Features.Mail.Services;

using dorlerex.Core.Common.Settings;

/// <summary>The app-wide conversation listing preference, stored under one settings key and
/// on by default.</summary>
public static class ConversationPreference
{
    public static bool Read(ISettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.GetBool("mail.list.conversations", true);
    }

    /// <summary>An explicitly chosen mode wins; otherwise the persisted preference.</summary>
    public static bool Resolve(bool? chosen, ISettingsStore settings) => chosen ?? Read(settings);
}
