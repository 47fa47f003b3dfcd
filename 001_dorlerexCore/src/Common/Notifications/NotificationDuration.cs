/*
 * How long a notification stays; Short is the zero value.
 */
namespace dorlerex.Core.Common.Notifications;

/// <summary>
/// How long the OS presents a notification.
/// </summary>
public enum NotificationDuration
{
	/// <summary>
	/// The default for both constructors, so a notification stays short unless a caller asks
	/// otherwise.
	/// </summary>
	Short,
	/// <summary>
	/// Used only when a caller passes it explicitly.
	/// </summary>
	Long,
}
