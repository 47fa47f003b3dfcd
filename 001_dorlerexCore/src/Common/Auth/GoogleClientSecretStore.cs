/*
 * Keeps the Google OAuth client secret for one directory. Find prefers the fixed file name and
 * otherwise takes the alphabetically first Google download matching the pattern. Check reads and
 * validates whatever Find returns. Take validates an offered file before copying it under the
 * fixed name, and Remove deletes every candidate. Take and Remove both bump a generation counter,
 * read with Volatile and changed with Interlocked, so other code can tell that the secret in force
 * has changed. Read and write failures are logged and become an unusable result, except in Remove,
 * which throws once a file cannot be deleted.
 */
using System.IO;

using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Auth;

/// <summary>
/// Finds, takes in and removes the Google OAuth client secret (<c>client_secret.json</c>)
/// kept in one directory.
/// </summary>
public sealed class GoogleClientSecretStore
{
	/// <summary>
	/// Take always writes here, and Find checks this name before any download, so a taken secret
	/// wins over downloads left in the directory.
	/// </summary>
	public const string PreferredFileName = "google_client_secret.json";

	public const string DownloadPattern = "client_secret_*.json";

	/// <summary>
	/// Returned by Check whenever Find sees no candidate file at all.
	/// </summary>
	public const string MissingProblem = "es fehlen die Google-Zugangsdaten";

	public GoogleClientSecretStore(string directory, ILogger<GoogleClientSecretStore> logger)
	{
		Directory = directory;
		m_logger = logger;
	}

	public string Directory { get; }

	/// <summary>
	/// Only looks for a file and neither reads nor validates it, so a present secret can still fail
	/// Check.
	/// </summary>
	public bool IsPresent => Find() is not null;

	/// <summary>Increases when the secret changes.</summary>
	public int Generation => Volatile.Read(ref m_generation);

	/// <summary>
	/// The secret and what it is good for, or the reason there isn't a usable one.  The
	/// problem text says whether the secret is missing, unreadable or unusable.
	/// </summary>
	public GoogleClientSecretCheck Check()
	{
		string? path = Find();
		if (path is null)
			return GoogleClientSecretCheck.Bad(MissingProblem);

		try
		{
			return GoogleClientSecretFile.Check(File.ReadAllText(path));
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			m_logger.LogWarning(error, "Could not read the client secret at {Path}", path);
			return GoogleClientSecretCheck.Bad("Die Datei konnte nicht gelesen werden.");
		}
	}

	/// <summary>
	/// Reads a <c>client_secret.json</c> from <paramref name="sourcePath"/> and keeps it in
	/// the preferred place, replacing whatever was there.  The secret is <b>validated before
	/// anything is written</b>: a file that isn't a usable secret is never kept.
	/// </summary>
	public GoogleClientSecretCheck Take(string sourcePath)
	{
		string text;
		try
		{
			text = File.ReadAllText(sourcePath);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			m_logger.LogWarning(error, "Could not read the client secret offered at {Path}", sourcePath);
			return GoogleClientSecretCheck.Bad("Die Datei konnte nicht gelesen werden.");
		}

		GoogleClientSecretCheck check = GoogleClientSecretFile.Check(text);
		if (!check.Usable)
			return check;

		// The secret in force before the write, read from the current file if there is one, for
		// the comparison after writing; one that cannot be read counts as none.
		string? previous = null;
		try
		{
			previous = Find() is { } current ? File.ReadAllText(current) : null;
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			m_logger.LogWarning(error, "Could not read the client secret in force in {Directory}", Directory);
		}
		string destination = Path.Combine(Directory, PreferredFileName);
		try
		{
			File.WriteAllText(destination, text);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			m_logger.LogWarning(error, "Could not write the client secret to {Path}", destination);
			return GoogleClientSecretCheck.Bad($"Die Datei konnte nicht nach '{Directory}' geschrieben werden.");
		}

		// Generation moves only when the secret differs. Taking the same download twice leaves it
		// unchanged, while taking a rotated secret, or one for another client, bumps it.
		if (!string.Equals(previous, text, StringComparison.Ordinal))
			Interlocked.Increment(ref m_generation);

		m_logger.LogInformation("Took a Google OAuth client secret into {Path}", destination);
		return check;
	}

	/// <summary>
	/// Removes every file that may be the secret: the preferred name and any Google
	/// download.  Leaving one of them would let <see cref="Find"/> keep returning it.
	/// </summary>
	public GoogleClientSecretCheck Remove()
	{
		// A directory not made yet holds nothing to remove.
		if (!System.IO.Directory.Exists(Directory))
			return Check();

		// The fixed name does not match the download pattern, so Prepend adds it explicitly, and
		// File.Exists drops it again when it is absent.
		List<string> secrets = System.IO.Directory
			.EnumerateFiles(Directory, DownloadPattern)
			.Prepend(Path.Combine(Directory, PreferredFileName))
			.Where(File.Exists)
			.ToList();

		int removed = 0;
		List<string> stuck = [];
		foreach (string path in secrets)
		{
			try
			{
				File.Delete(path);
				removed++;
				m_logger.LogInformation("Removed the Google OAuth client secret {Path}", path);
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException)
			{
				stuck.Add(path);
				m_logger.LogWarning(error, "Could not remove the client secret {Path}", path);
			}
		}

		// Bumped even when some files were stuck, because the ones that did go may already have
		// changed what Find returns.
		if (removed > 0)
			Interlocked.Increment(ref m_generation);

		if (stuck.Count > 0)
			throw new IOException($"Could not remove {string.Join(", ", stuck)}");

		// Re-reads the directory, so after a full removal this reports the missing problem.
		return Check();
	}

	public string? Find()
	{
		string preferred = Path.Combine(Directory, PreferredFileName);
		if (File.Exists(preferred))
			return preferred;

		// A directory not made yet holds no download.
		if (!System.IO.Directory.Exists(Directory))
			return null;

		// Sorted by full path, so that with several downloads present the same one is chosen on
		// every call.
		return System.IO.Directory
			.EnumerateFiles(Directory, DownloadPattern)
			.OrderBy(path => path)
			.FirstOrDefault();
	}

	private readonly ILogger<GoogleClientSecretStore> m_logger;
	/// <summary>
	/// Shared by Take and Remove and read through Generation.
	/// </summary>
	private int m_generation;
}
