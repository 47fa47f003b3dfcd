/*
 * Expands the selected list rows into the single messages they stand for. It keeps first-seen
 * order and drops repeats by PlacementId, then Of reduces the result to id and folder pairs.
 */
namespace dorlerex.Core.Features.Mail.Services;

public static class MailSelectionPlacements
{
    /// <summary>A shown row expands to the messages it stands for.</summary>
    public static IReadOnlyList<TRow> RowsOf<TRow>(IEnumerable<TRow> rows, bool conversations)
        where TRow : IMailSelectionRow<TRow>
    {
        ArgumentNullException.ThrowIfNull(rows);
        List<TRow> distinct = [];
        HashSet<int> seen = [];
        foreach (TRow row in rows)
        {
            foreach (TRow member in MembersOf(row, conversations))
            {
                if (seen.Add(member.PlacementId))
                {
                    distinct.Add(member);
                }
            }
        }

        return distinct;
    }

    public static IReadOnlyList<(int Id, int FolderId)> Of<TRow>(IEnumerable<TRow> rows, bool conversations)
        where TRow : IMailSelectionRow<TRow>
    {
        return [.. RowsOf(rows, conversations).Select(row => (row.PlacementId, row.FolderId))];
    }

    private static IReadOnlyList<TRow> MembersOf<TRow>(TRow row, bool conversations) where TRow : IMailSelectionRow<TRow>
    {
        // With conversations on, a top-level conversation row that has children is replaced by
        // those children; child rows, single messages and rows without children stand for
        // themselves.
        return conversations && !row.IsChild && row.IsConversation && row.Children.Count > 0
            ? row.Children
            : [row];
    }
}
