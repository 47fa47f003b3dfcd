/*
 * InScope is the zero value; Elsewhere and Everything cover other placements.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// How a list names the folder a row is placed in.
/// </summary>
public enum PlacementVoice
{
	InScope,
	Drafts,
	Sent,
	Trash,
	Elsewhere,
	Everything,
}
