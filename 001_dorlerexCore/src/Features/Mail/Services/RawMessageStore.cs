/*
 * Stores downloaded messages as .eml files under AppPaths.MessagesDirectory. KeyFor turns an
 * identity into a SHA-256 hex key, and PathFor maps a key to a file two directories deep. This
 * lets Contains, ReadAsync, OpenRead and Delete find a file from the key alone. Writes go through
 * a temporary file, reads that fail to parse count as a miss, and Clear removes the whole
 * directory.
 */
using System.Security.Cryptography;
using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Infrastructure;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
///     Keeps each downloaded message as the RFC 822 text the server delivered, under the data
///     directory, addressed by the digest of its identity. The two hex pairs at the front of the
///     digest name two directory levels, so a message's place is recomputable and nothing records
///     which exist.
/// </summary>
public sealed class RawMessageStore(ILogger<RawMessageStore> logger) : IRawMessageStore
{
    /// <inheritdoc />
    public string KeyFor(string identityKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(identityKey);
        // The key is the lowercase hex SHA-256 of the identity's UTF-8 bytes, always 64
        // characters. The same identity always yields the same key, and PathFor never rejects such
        // a key.
        return Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(identityKey)));
    }

    /// <inheritdoc />
    public bool Contains(string storageKey) => File.Exists(PathFor(storageKey));

    /// <inheritdoc />
    public async Task WriteAsync(string storageKey, MimeMessage message, CancellationToken cancellationToken = default)
    {
        var path = PathFor(storageKey);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Writing to a temporary name and moving it into place means a write that dies midway
        // leaves the old blob whole or none at all, never a partial one.
        var temporary = $"{path}.tmp";
        try
        {
            // The inner block closes the stream before the move, so the written file is complete
            // and no longer open when it is moved.
            await using (var stream = File.Create(temporary))
            {
                await message.WriteToAsync(stream, cancellationToken);
            }

            // Overwriting is allowed, so rewriting a message replaces the earlier file in one
            // step.
            File.Move(temporary, path, true);
        }
        catch
        {
            // Any failure, cancellation included, removes the temporary file before the error goes
            // on.
            TryDelete(temporary);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<MimeMessage?> ReadAsync(string storageKey, CancellationToken cancellationToken = default)
    {
        var path = PathFor(storageKey);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            return await MimeMessage.LoadAsync(stream, cancellationToken);
        }
        catch (Exception error) when (error is IOException or ParseException)
        {
            // A blob that cannot be read counts as absent; the next download rewrites it.
            logger.LogWarning(error, "Cached message {StorageKey} could not be read", storageKey);
            return null;
        }
    }

    /// <inheritdoc />
    public Stream? OpenRead(string storageKey)
    {
        var path = PathFor(storageKey);
        // The caller owns the returned stream and must dispose it. A missing file yields null
        // rather than an exception.
        return File.Exists(path) ? File.OpenRead(path) : null;
    }

    /// <inheritdoc />
    public bool Delete(string storageKey) => TryDelete(PathFor(storageKey));

    /// <inheritdoc />
    public int Clear()
    {
        if (!Directory.Exists(AppPaths.MessagesDirectory))
        {
            return 0;
        }

        // The count is taken before deletion and includes only .eml files; leftover .tmp files are
        // deleted too but not counted.
        var count = Directory.EnumerateFiles(AppPaths.MessagesDirectory, "*.eml", SearchOption.AllDirectories).Count();
        Directory.Delete(AppPaths.MessagesDirectory, true);
        return count;
    }

    static string PathFor(string storageKey)
    {
        // A key shorter than four characters cannot supply two two-character directory names, so
        // every method that takes a key throws for it instead of reporting a miss.
        if (storageKey.Length < 4)
        {
            throw new ArgumentException($"'{storageKey}' is not a storage key.", nameof(storageKey));
        }

        // Example: a key beginning ab12 lands in MessagesDirectory/ab/12/ under its full key plus
        // .eml.
        return Path.Combine(AppPaths.MessagesDirectory, storageKey[..2], storageKey.Substring(2, 2),
            storageKey + ".eml");
    }

    static bool TryDelete(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        File.Delete(path);
        return true;
    }
}
