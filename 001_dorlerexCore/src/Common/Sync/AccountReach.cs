/*
 * Unknown, the zero value, is the state before any proof.
 */
namespace dorlerex.Core.Common.Sync;

/// <summary>Whether a cycle has proof that an account was reachable.</summary>
public enum AccountReach
{
	Unknown,
	Reached,
	Failed,
}
