/*
 * Unknown, the zero value, comes before watching is settled.
 */
namespace dorlerex.Core.Common.Sync;

/// <summary>Whether a connection is keeping watch on an account's inbox.</summary>
public enum AccountWatch
{
	Unknown,
	Watching,
	Unavailable,
}
