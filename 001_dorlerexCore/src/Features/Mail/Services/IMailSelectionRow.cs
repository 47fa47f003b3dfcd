/*
 * Uses a self-referencing constraint: TRow must implement this interface itself, so Children
 * yields rows of the same type.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Answers which of the rows a view shows is the one on screen, positionally — by the
/// layer of the tree each row belongs to.
/// </summary>
public interface IMailSelectionRow<TRow> where TRow : IMailSelectionRow<TRow>
{
	/// <summary>
	/// Each row carries its placement and folder ids.
	/// </summary>
	int PlacementId { get; }
	int FolderId { get; }

	/// <summary>True for a member of a conversation group.</summary>
	bool IsChild { get; }

	/// <summary>True for a conversation group's aggregate row.</summary>
	bool IsConversation { get; }

	/// <summary>A conversation group's children only; empty for anything else.</summary>
	IReadOnlyList<TRow> Children { get; }
}
