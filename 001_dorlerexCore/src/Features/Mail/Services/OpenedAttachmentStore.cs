/*
 * Places attachment copies under one root folder with a subfolder per place, and on the next
 * launch deletes what is left there. Files are deleted first, then folders that have become empty.
 * Locked files are logged and skipped instead of stopping the sweep.
 */
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Copies of attachments that had to be written to a file on disk to be opened.
///
/// Another program may keep them open for as long as it likes, so they are taken away
/// at the next launch.
/// </summary>
public sealed class OpenedAttachmentStore
{
	private readonly string m_root;
	private readonly ILogger<OpenedAttachmentStore> m_logger;

	public OpenedAttachmentStore(ILogger<OpenedAttachmentStore> logger, string? root = null)
	{
		m_logger = logger;
		// Without a given root, copies go to a fixed folder under the user's temp path, so every
		// session sweeps the same place.
		m_root = root ?? Path.Combine(Path.GetTempPath(), "dorlerex", "Anhänge");
	}

	/// <summary>
	/// The folder one place puts its copies in, created if it is missing.
	/// </summary>
	public string FolderFor(string place)
	{
		string folder = Path.Combine(m_root, place);
		// CreateDirectory does nothing when the folder already exists, so repeated calls for one
		// place are harmless.
		Directory.CreateDirectory(folder);
		return folder;
	}

	/// <summary>Streams one attachment into the folder of one place and hands back where it landed (<see cref="AttachmentCopyWriter"/>).</summary>
	public Task<string> WriteAsync(string place, string name, Func<Stream, Task> writeTo)
		=> AttachmentCopyWriter.WriteAsync(FolderFor(place), name, writeTo);

	/// <summary>
	/// Takes away what the last session left behind.
	///
	/// <para>
	/// A copy another program still holds cannot be deleted; it is left and logged.
	/// Empty folders are removed afterwards, deepest first.
	/// </para>
	/// </summary>
	/// <returns>How many copies were deleted.</returns>
	public int ClearLeftovers()
	{
		if (!Directory.Exists(m_root))
			return 0;

		int taken = 0;

		// Files go first so that the folder pass afterwards can find folders that have become
		// empty.
		foreach (string file in Directory.EnumerateFiles(m_root, "*", SearchOption.AllDirectories))
		{
			try
			{
				File.Delete(file);
				taken++;
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				m_logger.LogInformation(
					exception,
					"Left an opened attachment that is still in use: {File}",
					file);
			}
		}

		// A child path is always longer than its parent's, so sorting by length, longest first,
		// removes subfolders before their parents and lets a parent empty out within the same
		// pass.
		foreach (string folder in Directory.EnumerateDirectories(m_root, "*", SearchOption.AllDirectories)
									   .OrderByDescending(folder => folder.Length))
		{
			try
			{
				// A folder still holding a copy that could not be deleted is kept, and so are all
				// the folders above it.
				if (!Directory.EnumerateFileSystemEntries(folder).Any())
					Directory.Delete(folder);
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				m_logger.LogInformation(exception, "Left a folder of opened attachments: {Folder}", folder);
			}
		}

		m_logger.LogInformation("Took away {Count} attachment copies from the last session", taken);
		return taken;
	}
}
