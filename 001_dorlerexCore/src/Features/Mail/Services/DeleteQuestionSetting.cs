/*
 * Reads and writes one boolean in the shared settings store that decides whether deleting a
 * message for good asks first. A store with no entry under the key answers true, so asking is the
 * default.
 */
using dorlerex.Core.Common.Settings;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The two-phase delete's user option, kept in the shared settings: whether the press that removes a message for good
/// asks first. On by default.
/// </summary>
public static class DeleteQuestionSetting
{
	/// <summary>
	/// Whether the two-phase delete asks before the removal for good, off when the user keeps the option off.
	/// </summary>
	/// <exception cref="ArgumentNullException"><paramref name="settings"/> is <see langword="null"/>.</exception>
	public static bool IsAsked(ISettingsStore settings)
	{
		ArgumentNullException.ThrowIfNull(settings);
		// IsAsked and Set must use the same key string, or a kept choice would never be read back.
		return settings.GetBool("mail.delete.confirm", fallback: true);
	}

	/// <summary>Keeps whether the two-phase delete asks before the removal for good.</summary>
	/// <exception cref="ArgumentNullException"><paramref name="settings"/> is <see langword="null"/>.</exception>
	public static void Set(ISettingsStore settings, bool asked)
	{
		ArgumentNullException.ThrowIfNull(settings);
		settings.SetBool("mail.delete.confirm", asked);
	}
}
