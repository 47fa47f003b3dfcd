/*
 * None is the zero value; each of the other four names one reason.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>Why a folder write was refused.</summary>
public enum FolderWriteRefusal
{
	None,
	SpecialUse,
	Empty,
	Separator,
	Taken,
}
