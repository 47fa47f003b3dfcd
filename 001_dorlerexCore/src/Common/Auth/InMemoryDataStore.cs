/*
 * Keeps Google.Apis data-store entries in a dictionary for the life of the instance. Values are
 * serialised to JSON on store and deserialised on get, so each get returns a new object. Keys
 * carry the type's full name, so one key under two types gives two separate entries. A missing
 * entry yields default(T), and deleting an absent entry does nothing.
 */
using Google.Apis.Json;
using Google.Apis.Util.Store;

namespace dorlerex.Core.Common.Auth;

/// <summary>
/// Minimal in-memory <see cref="IDataStore"/>: each entry is kept as JSON via the Newtonsoft
/// serializer, keyed by "&lt;type&gt;-&lt;key&gt;".
/// </summary>
public sealed class InMemoryDataStore : IDataStore
{
	private readonly Dictionary<string, string> m_values = new();

	public Task StoreAsync<T>(string key, T value)
	{
		m_values[StoredKey<T>(key)] = NewtonsoftJsonSerializer.Instance.Serialize(value);
		return Task.CompletedTask;
	}

	public Task DeleteAsync<T>(string key)
	{
		m_values.Remove(StoredKey<T>(key));
		return Task.CompletedTask;
	}

	public Task<T> GetAsync<T>(string key) =>
		Task.FromResult(m_values.TryGetValue(StoredKey<T>(key), out var json)
			? NewtonsoftJsonSerializer.Instance.Deserialize<T>(json)
			: default(T)!);

	public Task ClearAsync()
	{
		m_values.Clear();
		return Task.CompletedTask;
	}

	// "<typeof(T).FullName>-<key>"
	private static string StoredKey<T>(string key) => typeof(T).FullName + "-" + key;
}
