/*
 * Describes a message attachment and derives its display size, icon key and preview flag from its
 * size and name.
 */
using dorlerex.Core.Common.Mail;

namespace dorlerex.Core.Features.Mail;

public sealed record MailAttachment(
	string Name,
	string MediaType,
	long Size,

	global::MimeKit.MimeEntity? Part)
{
	public string SizeText => SizeTextOf(Size);

	public string IconKey => AttachmentIconRule.For(Name);

	public bool HasPreview => AttachmentIconRule.HasPreview(Name);

	/// <summary>
	/// Uses 1024-based units: 500 gives "500 B", 2047 gives "1 KB" by integer division, and 1572864
	/// gives "1.5 MB".
	/// </summary>
	public static string SizeTextOf(long size) => size switch
	{
		< 1024 => $"{size} B",
		< 1024 * 1024 => $"{size / 1024} KB",
		_ => $"{size / 1024.0 / 1024.0:0.#} MB"
	};
}
