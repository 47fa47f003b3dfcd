/*
 * Contract for a file store of raw messages. A message identity is first turned into a storage key
 * with KeyFor, and that key is then used to test for, write, read, open or delete the stored
 * source. Reading and opening give null when nothing is stored, and a stream that was opened
 * belongs to the caller.
 */
using MimeKit;

namespace dorlerex.Core.Common.Mail;

/// <summary>
/// Keeps message sources as files in a folder and hands back what the parser reads.
/// </summary>
public interface IRawMessageStore
{
	/// <summary>The name under which the source of a message with this identity is stored.</summary>
	string KeyFor(string identityKey);

	/// <summary>Whether a source is already stored under this name.</summary>
	bool Contains(string storageKey);

	Task WriteAsync(string storageKey, MimeMessage message, CancellationToken cancellationToken = default);

	/// <summary>The stored source, parsed; null when there is none.</summary>
	Task<MimeMessage?> ReadAsync(string storageKey, CancellationToken cancellationToken = default);

	/// <summary>The stored source, opened for the caller to read and dispose; null when there is none.</summary>
	Stream? OpenRead(string storageKey);

	/// <summary>Removes the source file, if it exists.</summary>
	bool Delete(string storageKey);

	/// <summary>Removes every file in the folder.</summary>
	int Clear();
}
