/*
 * Stands in for System.Security.Cryptography.ProtectedData (Windows DPAPI, CurrentUser scope) on
 * systems without DPAPI: Protect and Unprotect, the two members WindowsSecretStore calls.
 * The data is sealed with AES-GCM under a random 256-bit key kept in a file only the current user
 * can read (created with mode 0600 in a 0700 folder under the user's home); the optional entropy
 * is bound in as associated data, so a wrong entropy, another user's key or altered bytes fail
 * with a CryptographicException, as DPAPI does.
 */
// Windows has DPAPI itself; the Unix file modes below are for the systems this stands in on.
#pragma warning disable CA1416

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
}

public static class ProtectedData
{
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly Lazy<byte[]> UserKey = new(LoadOrCreateKey);

    private static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify),
        ".protecteddata", "user.key");

    /// <summary>Nonce, tag and ciphertext, in that order.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);

        byte[] sealedData = new byte[NonceSize + TagSize + userData.Length];
        Span<byte> nonce = sealedData.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);

        using AesGcm aes = new(UserKey.Value, TagSize);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), optionalEntropy);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");

        byte[] userData = new byte[encryptedData.Length - NonceSize - TagSize];
        using AesGcm aes = new(UserKey.Value, TagSize);
        // A wrong entropy or key fails the tag check: AuthenticationTagMismatchException is a
        // CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), userData, optionalEntropy);
        return userData;
    }

    private static byte[] LoadOrCreateKey()
    {
        string path = KeyPath;
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            byte[] key = RandomNumberGenerator.GetBytes(KeySize);
            string written = path + "." + Environment.ProcessId + ".new";
            using (FileStream stream = new(written, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            }))
            {
                stream.Write(key);
            }

            try
            {
                // The move is atomic: of two processes creating the key at once, one puts it in
                // place and the other reads that one below.
                File.Move(written, path, overwrite: false);
                return key;
            }
            catch (IOException) when (File.Exists(path))
            {
                File.Delete(written);
            }
        }

        byte[] stored = File.ReadAllBytes(path);
        if (stored.Length != KeySize)
            throw new CryptographicException("The key file '" + path + "' is not a protection key.");
        return stored;
    }
}
