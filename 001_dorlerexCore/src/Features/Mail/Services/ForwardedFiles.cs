/*
 * Reads each attachment that MessageAttachments.List finds into memory and returns it as a
 * PickedFile with its name, media type and bytes, keeping the listed order.
 */
using dorlerex.Core.Common.Files;
using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Reads a forwarded message's attachments as files for the forwarding draft, using
/// <see cref="MessageAttachments"/> to find them.
/// </summary>
public static class ForwardedFiles
{
	/// <summary>
	/// The forwarded message's own attachments, each with its bytes, in their stored order.
	/// </summary>
	/// <param name="source">The message being forwarded.</param>
	/// <returns>The attachments as bulk-add files.</returns>
	public static async Task<IReadOnlyList<PickedFile>> ReadAsync(MimeMessage source,
		CancellationToken cancellationToken = default)
	{
		// A message with no attachments yields an empty list.
		var files = new List<PickedFile>();
		foreach (var attachment in MessageAttachments.List(source))
		{
			using var bytes = new MemoryStream();
			// A cancellation or failure here ends the whole read, and none of the files gathered
			// so far are returned.
			await AttachmentBytes.WriteAsync(attachment, bytes, cancellationToken);
			// ToArray copies the buffer, so the stream can be disposed at the end of each pass.
			files.Add(new PickedFile(attachment.Name, attachment.MediaType, bytes.ToArray()));
		}
		return files;
	}
}
