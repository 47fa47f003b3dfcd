/*
 * Words failure messages: Reason cleans a raw message into a clause or null, and Quoting joins it
 * to the action with its own full stop.
 */
using System;

namespace dorlerex.Core.Common.Notifications;

/// <summary>
/// The wording a failure reaches its screen in, pinned here rather than inline at each failing action.
/// </summary>
public static class FailureText
{
  /// <summary>
  /// A failed action as one sentence, followed by the reason when there is one worth showing.
  /// </summary>
  public static string Quoting(string action, string? message)
  {
    string? reason = Reason(message);
    return reason is null ? $"{action}." : $"{action}: {reason}.";
  }

  /// <summary>
  /// The failure's text made suitable for a toast, or <c>null</c> when there is nothing worth showing — the message trimmed and
  /// terminal periods stripped, since the toast owns the sentence ending.
  /// </summary>
  public static string? Reason(string? message)
  {
    // Example: '  Timed out.. ' becomes 'Timed out', so Quoting("Sending failed", it) gives
    // 'Sending failed: Timed out.'; '...' trims to empty and answers null.
    string? reason = message?.Trim().TrimEnd('.');
    return reason?.Length > 0 ? reason : null;
  }
}
