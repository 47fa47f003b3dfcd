/*
 * Groups keyword/value pairs by keyword and answers lookups over that grouping. From builds the
 * dictionary once and passes it to the private constructor, so nothing changes it afterwards. Text
 * and All both read the same per-keyword lists: Text joins them, All hands them back in arrival
 * order.
 */
namespace dorlerex.Core.Common.Commands;

/// <summary>The parameters a command was invoked with: keyword/value pairs.</summary>
/// <remarks>One keyword may carry many values (<c>-to a@b -to c@d</c>); use <see cref="Text"/> for a single
/// (possibly multi-word) value, <see cref="All"/> for every value of a keyword.</remarks>
public sealed class CommandArguments
{
	/// <summary>No arguments at all.</summary>
	public static readonly CommandArguments None = new([]);

	/// <summary>Whether no argument was given.</summary>
	public bool IsEmpty => m_byKey.Count == 0;

	/// <summary>The keywords that were used.</summary>
	public IReadOnlyCollection<string> Keys => m_byKey.Keys;

	/// <summary>
	/// Renders each keyword as key=values, its values separated by a bar; for -to a@b -to c@d this
	/// gives "to=a@b|c@d".
	/// </summary>
	public override string ToString() => string.Join(", ", m_byKey.Select(pair => pair.Key + "=" + string.Join("|", pair.Value)));

	private readonly Dictionary<string, List<string>> m_byKey;

	private CommandArguments(Dictionary<string, List<string>> byKey) => m_byKey = byKey;

	/// <summary>
	/// Collects keyword/value pairs into arguments, keeping every value of a keyword in the order given.
	/// </summary>
	public static CommandArguments From(IEnumerable<KeyValuePair<string, string>> values)
	{
		// Ordinal comparison makes keywords case-sensitive, so "to" and "To" stay separate.
		Dictionary<string, List<string>> byKey = new(StringComparer.Ordinal);
		foreach ((string key, string value) in values)
		{
			// A keyword's first value creates its list and later values append to it, so repeated
			// keywords and identical values are all kept.
			if (!byKey.TryGetValue(key, out List<string>? at))
				byKey[key] = at = [];
			at.Add(value);
		}
		return new(byKey);
	}

	/// <summary>Whether the keyword was used.</summary>
	public bool Has(string key) => m_byKey.ContainsKey(key);

	/// <summary>
	/// The value a keyword was given, its values joined with a space when there are several.
	/// </summary>
	/// <returns>The value, or null when the keyword was not used</returns>
	public string? Text(string key) => m_byKey.TryGetValue(key, out List<string>? values) ? string.Join(" ", values) : null;

	/// <summary>
	/// Every value a keyword was given, in the order they were typed (an empty collection when the keyword was not
	/// used). <c>-to a@b -to c@d</c> gives <c>to</c> both addresses.
	/// </summary>
	public IReadOnlyList<string> All(string key) => m_byKey.TryGetValue(key, out List<string>? values) ? values : new List<string>();
}
