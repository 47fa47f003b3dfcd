/*
 * A pure resolver that AccountScope uses both for reads and for change detection. With no stored
 * choice, accounts {7} resolve to 7, while accounts {3, 7} resolve to null.
 */
namespace dorlerex.Core.Features.Mail.Services;

// How a stored choice and the known accounts meet. A stored choice stands only while the account it names still
// exists; with no choice stored, a single account is the scope and several mean no scope.
public static class AccountScopeRule
{
    public static int? Resolve(int? stored, IReadOnlyCollection<int> accountIds)
    {
        ArgumentNullException.ThrowIfNull(accountIds);

        if (stored is { } chosen)
        {
            return accountIds.Contains(chosen) ? chosen : null;
        }

        return accountIds.Count switch
        {
            1 => accountIds.Single(),
            _ => null,
        };
    }
}
