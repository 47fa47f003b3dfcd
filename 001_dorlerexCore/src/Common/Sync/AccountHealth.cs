/*
 * Keeps each account's latest reach and watch state in memory and raises Changed whenever either
 * one actually changes. Accounts never noted read as Unknown.
 */
namespace dorlerex.Core.Common.Sync;

public sealed record AccountReachState(AccountReach Reach, string? Error) {
    public static AccountReachState Unknown { get; } = new(AccountReach.Unknown, null);

    public static AccountReachState Reached { get; } = new(AccountReach.Reached, null);

    public static AccountReachState Failed(string error) => new(AccountReach.Failed, error);
}

public sealed record AccountWatchState(AccountWatch Watch, string? Error) {
    public static AccountWatchState Unknown { get; } = new(AccountWatch.Unknown, null);

    public static AccountWatchState Watching { get; } = new(AccountWatch.Watching, null);

    public static AccountWatchState Unavailable(string error) => new(AccountWatch.Unavailable, error);
}

public sealed class AccountHealth {
    /// <summary>
    /// One gate guards both maps, so reads and writes from different threads never see a
    /// half-written entry.
    /// </summary>
    private readonly Lock m_gate = new();
    private readonly Dictionary<int, AccountReachState> m_known = [];
    private readonly Dictionary<int, AccountWatchState> m_watched = [];

    /// <summary>
    /// Raised after the gate is released, so handlers run without holding it. It carries no account
    /// id, so listeners must read states again.
    /// </summary>
    public event Action? Changed;

    public AccountReachState Of(int accountId) {
        using var _ = m_gate.EnterScope();
        return Held(accountId);
    }

    public AccountWatchState WatchOf(int accountId) {
        using var _ = m_gate.EnterScope();
        return WatchHeld(accountId);
    }

    public void Note(int accountId, AccountReachState state) {
        using (m_gate.EnterScope()) {
            // Records compare by value: noting Failed("x") twice raises Changed once, while
            // Failed("y") raises it again. Noting Unknown for an unseen account raises nothing.
            if (Held(accountId) == state) {
                return;
            }

            m_known[accountId] = state;
        }

        Changed?.Invoke();
    }

    public void NoteWatch(int accountId, AccountWatchState state) {
        using (m_gate.EnterScope()) {
            if (WatchHeld(accountId) == state) {
                return;
            }

            m_watched[accountId] = state;
        }

        Changed?.Invoke();
    }

    private AccountReachState Held(int accountId) =>
        m_known.TryGetValue(accountId, out var state) ? state : AccountReachState.Unknown;

    private AccountWatchState WatchHeld(int accountId) =>
        m_watched.TryGetValue(accountId, out var state) ? state : AccountWatchState.Unknown;
}
