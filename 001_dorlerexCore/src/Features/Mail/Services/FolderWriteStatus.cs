/*
 * A folder write is either done or refused.
 */
namespace dorlerex.Core.Features.Mail.Services;

public enum FolderWriteStatus
{
	Done,
	Refused,
}
