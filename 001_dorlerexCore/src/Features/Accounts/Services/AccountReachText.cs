using dorlerex.Core.Common.Sync;

namespace dorlerex.Core.Features.Accounts.Services;

/// <summary>What "is the account reachable?" is shown as — the sidebar row, the details drawer, the first-sync error.
/// Kept here rather than in the UI so the wording follows the decision, not a second copy of it.</summary>
public static class AccountReachText
{
	/// <summary>True when reading works but waiting for new mail does not — push fell back to reading on a timer.
	/// The account is still reachable, its folders sync, and the change is detected when the next read runs. So this
	/// names only the timing rather than presenting it as a failure.</summary>
	/// <param name="reach">The reach state.</param>
	/// <param name="watch">The watch state.</param>
	/// <returns>True when the account reaches but is polled for new mail.</returns>
	public static bool IsDelayed(AccountReachState reach, AccountWatchState watch) =>
		reach.Reach == AccountReach.Reached && watch.Watch == AccountWatch.Unavailable;

	/// <summary>The words for a reach state.</summary>
	/// <param name="reach">The reach state.</param>
	/// <param name="watch">The watch state — read so a delayed connection is not shown as a clean one, and for the
	/// reason it is delayed.</param>
	/// <returns>The text, or an empty string for a state there is nothing to say for.</returns>
	public static string For(AccountReachState reach, AccountWatchState watch) => reach.Reach switch
	{
		AccountReach.Reached => IsDelayed(reach, watch)
			? string.IsNullOrEmpty(watch.Error)
					? "Verbunden, aber neue Mail kommt nur beim nächsten Abgleich"
					: $"Verbunden, aber neue Mail kommt nur beim nächsten Abgleich: {watch.Error}"
			: "Verbunden",
		AccountReach.Failed => string.IsNullOrEmpty(reach.Error) ? "Nicht erreichbar" : $"Nicht erreichbar: {reach.Error}",
		_ => ""
	};
}
