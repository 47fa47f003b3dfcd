/*
 * Flattens the selected rows into placements, expanding whole conversations when asked, and treats
 * those as what is shown. Only when the reach goes beyond the shown list does it fetch the view's
 * folder ids and let ViewReachRule widen each row, which is passed alone beside its own placement
 * id.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>The mail a gesture acts on, and what it may lean on.</summary>
/// <param name="Written">The placements the action is carried out on.</param>
/// <param name="Shown">The placements of the selected rows as shown.</param>
/// <param name="IsOneConversation">Whether what is acted on is one conversation.</param>
public readonly record struct MailGestureTarget(
    IReadOnlyList<int> Written,
    IReadOnlyList<int> Shown,
    bool IsOneConversation);

/// <summary>A row by its placement and its thread.</summary>
public sealed record MailHeldRow(int PlacementId, int ThreadId);

/// <summary>
/// Resolves a mail gesture's rows to what it acts on, reaching as far as the gesture
/// allows.
/// </summary>
public static class MailGestureRule
{
    /// <summary>
    /// What a gesture acts on for the rows selected, conversations cut down to the ones
    /// shown or all of them whether shown or not.
    /// </summary>
    public static async Task<MailGestureTarget> ForRowsAsync<TRow>(
        IReadOnlyList<TRow> rows, bool conversations, MailActionReach reach,
        Func<Task<IReadOnlyCollection<int>>> viewFolderIds) where TRow : IMailSelectionRow<TRow>
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(viewFolderIds);

        // Each member pairs a placement with its thread, and the shown list keeps these placements
        // in the same order.
        IReadOnlyList<(int PlacementId, int ThreadId)> members = MailSelectionPlacements.Of(rows, conversations);
        IReadOnlyList<int> shown = [.. members.Select(member => member.PlacementId)];

        // viewFolderIds runs only in the widening branch, so ThisViewOnly skips that lookup and
        // returns the same list as both Written and Shown.
        IReadOnlyList<int> written = reach is MailActionReach.ThisViewOnly
            ? shown
            : ViewReachRule.Written(rows.Select(row => (row.PlacementId,
                MailSelectionPlacements.Of([row], conversations))), await viewFolderIds());

        // The rule is given the row count together with the expanded member count.
        return new MailGestureTarget(written, shown, SelectedMessagesRule.IsOneConversation(rows.Count, members.Count));
    }
}
