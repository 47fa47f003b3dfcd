/*
 * Holds one draft kept on the device, with its revision count and the state of the copy saved on
 * the server.
 */
namespace dorlerex.Core.Features.Mail;

// the user's own copy of a draft and the copy saved on the server.
// IsAhead marks the server copy lagging the held revision.
public sealed record LocalDraft(
	Guid Id,
	int AccountId,

	LocalDraftFields Fields,
	int Revision,
	DateTimeOffset HeldAt,

	SavedDraft? ServerCopy,
	int? ServerCopyRevision,
	DateTimeOffset? ServerCopyAt,
	int? ServerCopyRefusedRevision)
{
	/// <summary>
	/// True when no server revision is recorded, or the recorded one is older: for example, server
	/// revision 2 against Revision 3.
	/// </summary>
	public bool IsAhead => ServerCopyRevision is not { } held || held < Revision;
}
