/*
 * Stores each secret in its own .bin file in a secrets folder under the application data
 * directory. The UTF-8 text is encrypted with DPAPI for the current user, together with a fixed
 * entropy value. Get returns null when the file is absent, and Clear deletes the whole folder in
 * one step.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using dorlerex.Shared.Infrastructure;

namespace dorlerex.Core.Common.Auth;

/// <summary>
/// Windows: one file per key, encrypted with DPAPI. The scope is CurrentUser — readable
/// only by this account on this machine.
/// </summary>
[SupportedOSPlatform("windows")]
[SupportedOSPlatform("linux")]
public sealed class WindowsSecretStore : ISecretStore
{
	// Entropy is not a secret, just a namespace: it stops another application of the same
	// user from reading these files with plain ProtectedData.Unprotect.
	private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("dorlerex.secrets.v1");

	private static string Directory => Path.Combine(AppPaths.DataDirectory, "secrets");

	public string? Get(string key)
	{
		string path = PathFor(key);
		if (!File.Exists(path))
		{
			return null;
		}

		byte[] protectedBytes = File.ReadAllBytes(path);
		// Unprotect throws a CryptographicException when the bytes cannot be decrypted for this
		// user and entropy, and nothing here catches it.
		byte[] bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
		return Encoding.UTF8.GetString(bytes);
	}

	public void Set(string key, string value)
	{
		// Recreated on every write because Clear may have removed it; an existing folder is left
		// as it is.
		System.IO.Directory.CreateDirectory(Directory);
		byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
		File.WriteAllBytes(PathFor(key), protectedBytes);
	}

	public void Delete(string key)
	{
		string path = PathFor(key);
		if (File.Exists(path))
		{
			File.Delete(path);
		}
	}

	public void Clear()
	{
		if (System.IO.Directory.Exists(Directory))
		{
			System.IO.Directory.Delete(Directory, recursive: true);
		}
	}

	private static string PathFor(string key)
	{
		// Invalid file-name characters become underscores, so on Windows the key "a:b" is stored
		// as "a_b.bin".
		string safe = string.Join("_", key.Split(Path.GetInvalidFileNameChars()));
		return Path.Combine(Directory, safe + ".bin");
	}
}
