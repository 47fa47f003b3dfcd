/*
 * Whether skipping a sync is allowed; Allowed is the default.
 */
namespace dorlerex.Core.Features.Mail.Services;

public enum SyncSkipping
{
	Allowed,
	Refused,
}
