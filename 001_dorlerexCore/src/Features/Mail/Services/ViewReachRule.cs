/*
 * Decides, row by row, which placements a gesture writes when it reaches only as far as the view:
 * the row's members that stand in one of the view's folders, or the row's own placement when none
 * of them does. Each placement is written once, in the order the rows and members come.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>What a gesture that stays within the view writes for the rows picked.</summary>
public static class ViewReachRule
{
    /// <param name="rows">Each picked row's own placement with the members it stands for.</param>
    /// <param name="viewFolderIds">The folders the view lists.</param>
    public static IReadOnlyList<int> Written(
        IEnumerable<(int PlacementId, IReadOnlyList<(int Id, int FolderId)> Members)> rows,
        IReadOnlyCollection<int> viewFolderIds)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(viewFolderIds);

        List<int> written = [];
        HashSet<int> seen = [];
        foreach (var (placementId, members) in rows)
        {
            // A row shown in the view but none of whose members stands there, such as a search
            // hit, still writes the placement it was picked as.
            List<int> inView = [.. members.Where(member => viewFolderIds.Contains(member.FolderId)).Select(member => member.Id)];
            foreach (int id in inView.Count > 0 ? inView : [placementId])
            {
                if (seen.Add(id))
                {
                    written.Add(id);
                }
            }
        }

        return written;
    }
}
