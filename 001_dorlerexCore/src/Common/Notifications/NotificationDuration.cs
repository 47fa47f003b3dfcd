/*
 * How long a notification stays; Short is the zero value.
 */
namespace dorlerex.Core.Common.Notifications;

public enum NotificationDuration
{
	Short,
	Long
}
