/*
 * String-valued secrets by key; Get returns null for an unknown key in the Windows store.
 */
namespace dorlerex.Core.Common.Auth;

/// <summary>
/// Small named secrets, kept by the operating system's credential mechanism (DPAPI files
/// on Windows); callers only think in keys.
/// </summary>
public interface ISecretStore
{
	string? Get(string key);
	void Set(string key, string value);
	void Delete(string key);
	void Clear();
}
