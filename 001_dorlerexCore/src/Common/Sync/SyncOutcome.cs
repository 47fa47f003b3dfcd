/*
 * Three endings of a requested cycle; Completed is the zero value.
 */
namespace dorlerex.Core.Common.Sync;

/// <summary>
/// How a requested cycle ended.
/// </summary>
public enum SyncOutcome
{
	/// <summary>The cycle ran to its end.</summary>
	Completed,
	Failed,
	/// <summary>A newer request replaced this cycle.</summary>
	Superseded,
}
