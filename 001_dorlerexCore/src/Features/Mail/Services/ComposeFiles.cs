/*
 * Keeps a draft's attachments as files in a folder LocalDrafts creates for the draft, and reads
 * them back as bytes. LayOutAsync writes picked in-memory bytes and CopyInAsync streams existing
 * files, both through AttachmentCopyWriter, which answers with the path it wrote. ReadAsync loads
 * each file whole for sending, and ReleaseAsync hands clean-up of the copies to LocalDrafts.
 */
using dorlerex.Core.Common.Files;

namespace dorlerex.Core.Features.Mail.Services;

/// A file attached to a message that is being written: where it lies, its name and its media type.
public sealed record ComposeFile(string Path, string Name, string MediaType);

/// Lays a message's files out in the local records, where they stay with the message while it is written, and reads them back out when it is sent.
public sealed class ComposeFiles(LocalDrafts drafts)
{
	/// Writes picked files in under the message and answers with where each now lies.
	public async Task<IReadOnlyList<ComposeFile>> LayOutAsync(Guid draftId, IReadOnlyList<PickedFile> files, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(files);

		var laid = new List<ComposeFile>(files.Count);

		foreach (var file in files)
		{
			// Files are written one after another in list order, so each result lines up with its
			// picked file; the folder is asked for again for every file.
			var path = await AttachmentCopyWriter.WriteAsync(drafts.CreateFileFolder(draftId), file.Name, into => into.WriteAsync(file.Bytes, cancellationToken).AsTask());

			laid.Add(new ComposeFile(path, file.Name, file.MediaType));
		}

		return laid;
	}

	/// Copies files in under the message, streaming rather than reading them whole. The copies keep their names and media types.
	public async Task<IReadOnlyList<ComposeFile>> CopyInAsync(Guid draftId, IReadOnlyList<ComposeFile> files, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(files);

		var copied = new List<ComposeFile>(files.Count);

		foreach (var file in files)
		{
			var path = await AttachmentCopyWriter.WriteAsync(drafts.CreateFileFolder(draftId), file.Name, async into =>
			{
				// The source is opened only inside the writer's callback and closed once the copy
				// into the target stream ends.
				await using var original = File.OpenRead(file.Path);
				await original.CopyToAsync(into, cancellationToken);
			});

			// Only Path changes; Name and MediaType carry over through the with expression.
			copied.Add(file with { Path = path });
		}

		return copied;
	}

	/// Releases the local copies of a message's files.
	public Task ReleaseAsync(Guid draftId, CancellationToken cancellationToken = default) => drafts.ReleaseAsync(draftId, cancellationToken);

	/// Reads the files a message carries back in for sending, guessing the media type from the name where none was recorded. A file that is gone fails the read.
	public static async Task<IReadOnlyList<PickedFile>> ReadAsync(IReadOnlyList<ComposeFile> files, CancellationToken cancellationToken = default)
	{
		var read = new List<PickedFile>(files.Count);

		foreach (var file in files)
		{
			// Each file is read whole into memory; a missing path throws FileNotFoundException,
			// which WithFilesAsync in ComposeDrafts turns into LocalDraftFileMissingException.
			var bytes = await File.ReadAllBytesAsync(file.Path, cancellationToken);

			// A null MediaType falls back to MimeTypes.GetMimeType on the file name, which goes by
			// its extension.
			read.Add(new PickedFile(file.Name, file.MediaType ?? MimeKit.MimeTypes.GetMimeType(file.Name), bytes));
		}

		return read;
	}
}
