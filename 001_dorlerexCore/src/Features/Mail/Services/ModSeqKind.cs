/*
 * None, the zero value, means neither kind applies.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>Whether a modification sequence means the same thing in every folder, or only within one.</summary>
public enum ModSeqKind
{
	None,
	PerFolder,
	AccountWide,
}
