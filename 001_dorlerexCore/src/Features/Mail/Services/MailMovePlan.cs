/*
 * Holds the result of planning a move as four lists. On each read it derives a flag set for what
 * did not travel and the distinct destination folders.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Where a selection of messages goes: the moves within an account, the moves across accounts,
/// and the accounts whose messages could not or need not travel.
/// </summary>
public sealed record MailMovePlan(
    IReadOnlyList<MailMoveAccountPlan> SameAccount,
    IReadOnlyList<MailMoveAccountPlan> CrossAccount,
    IReadOnlyList<int> AccountsWithoutDestination,
    IReadOnlyList<int> AccountsAlreadyThere)
{
    /// <summary>
    /// One shared instance with all four lists empty, so Shortfall is None and Destinations is
    /// empty.
    /// </summary>
    public static MailMovePlan Nothing { get; } = new([], [], [], []);

    /// <summary>
    /// Why the selection did not travel in full: an account that had no destination folder at all
    /// is not the same problem as one whose messages were all already there.
    /// </summary>
    public MailMoveShortfallFlags Shortfall
    {
        get
        {
            // Both flags can be set at once when some accounts lack a destination and others were
            // already there.
            MailMoveShortfallFlags flags = MailMoveShortfallFlags.None;

            if (AccountsWithoutDestination.Count > 0)
            {
                flags |= MailMoveShortfallFlags.NoDestination;
            }

            if (AccountsAlreadyThere.Count > 0)
            {
                flags |= MailMoveShortfallFlags.AlreadyThere;
            }

            return flags;
        }
    }

    /// <summary>
    /// Each distinct destination folder of the plan, with its account.
    /// </summary>
    public IReadOnlyList<(int AccountId, int FolderId)> Destinations
    {
        get
        {
            var destinations = new List<(int, int)>();

            // Distinct works on (account, folder) pairs, so two plans naming the same folder yield
            // one entry. Same-account plans are listed before cross-account ones.
            destinations.AddRange(SameAccount.Concat(CrossAccount)
                .Select(plan => (plan.Destination.AccountId, plan.Destination.Id))
                .Distinct());

            return destinations;
        }
    }
}
