/*
 * Contract for typed access to keyed settings. Reads take a fallback for missing keys, writes
 * raise Changed with the key, and whole groups of keys can be read or removed by prefix.
 */
namespace dorlerex.Core.Common.Settings;

/// <summary>
/// Reads and writes the settings database.
/// </summary>
public interface ISettingsStore
{
	/// <summary>Raised after a write, with the key stored under, so cached views can refresh.</summary>
	event Action<string>? Changed;
	void Load();
	string? GetString(string key, string? fallback = null);
	bool GetBool(string key, bool fallback = false);
	int GetInt(string key, int fallback = 0);
	void SetString(string key, string value);
	void SetBool(string key, bool value);
	void SetInt(string key, int value);
	void Remove(string key);

	/// <summary>Returns all entries whose key starts with <paramref name="prefix"/>, under their whole keys.</summary>
	IReadOnlyDictionary<string, string> ReadPrefix(string prefix);
	/// <summary>
	/// The only asynchronous member: removing every key under a prefix.
	/// </summary>
	Task RemovePrefixAsync(string prefix);
}
