/*
 * Reasons an account change is reported; values are pinned so reordering keeps their numbers.
 */
namespace dorlerex.Host.Contract;

public enum AccountsChangeReason
{
    Added = 0,
    Updated = 1,
    Removed = 2,
    Health = 3,
}
