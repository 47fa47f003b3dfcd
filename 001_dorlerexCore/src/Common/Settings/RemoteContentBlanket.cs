/*
 * Answers whether remote content is allowed everywhere by reading one boolean setting, whose key
 * is the same string as SettingsKeys.MailLoadRemoteImages.
 */
using System;

namespace dorlerex.Core.Common.Settings;

/// <summary>How the remote-content setting is worn.</summary>
public static class RemoteContentBlanket
{
  /// <summary>The settings key that names it.</summary>
  public const string Key = "mail.reading.remoteImages";

  /// <summary>Whether remote content is allowed for every message.</summary>
  public static bool AllowsAll(ISettingsStore settings)
  {
    ArgumentNullException.ThrowIfNull(settings);
    return settings.GetBool(Key);
  }
}
