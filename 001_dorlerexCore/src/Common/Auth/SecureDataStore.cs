/*
 * Adapts the Google client library's IDataStore to an ISecretStore. Values are serialized to JSON
 * with the library's Newtonsoft serializer and kept as named secrets under keys that include the
 * type name. Every method finishes synchronously and returns an already completed task.
 */
using Google.Apis.Json;
using Google.Apis.Util.Store;

namespace dorlerex.Core.Common.Auth;

/// <summary>
/// Keeps Google's stored credentials in the <see cref="ISecretStore"/> instead of a folder on disk.
/// </summary>
public sealed class SecureDataStore : IDataStore
{
	private readonly ISecretStore m_secrets;

	public SecureDataStore(ISecretStore secrets)
	{
		m_secrets = secrets;
	}

	public Task StoreAsync<T>(string key, T value)
	{
		string json = NewtonsoftJsonSerializer.Instance.Serialize(value);
		m_secrets.Set(StoredKey<T>(key), json);
		return Task.CompletedTask;
	}

	public Task DeleteAsync<T>(string key)
	{
		m_secrets.Delete(StoredKey<T>(key));
		return Task.CompletedTask;
	}

	public Task<T?> GetAsync<T>(string key)
	{
		string? json = m_secrets.Get(StoredKey<T>(key));
		// When nothing is stored, the result is default(T) and no deserialization is attempted.
		T? value = string.IsNullOrEmpty(json)
			? default
			: NewtonsoftJsonSerializer.Instance.Deserialize<T>(json!);
		return Task.FromResult(value);
	}

	public Task ClearAsync()
	{
		m_secrets.Clear();
		return Task.CompletedTask;
	}

	/// <summary>
	/// Example: T = string with key "x" is stored as "System.String-x".
	/// </summary>
	private static string StoredKey<T>(string key)
	{
		// Same composition as FileDataStore: the store is shared between all credential types.
		return typeof(T).FullName + "-" + key;
	}
}
