/*
 * One shared byte limit for outgoing attachments.
 */
namespace dorlerex.Core.Common.Files;

/// <summary>
/// The size from which an attachment is too large to send; most SMTP servers refuse
/// messages around 25 MiB.
/// </summary>
public static class AttachmentLimit
{
	/// <summary>
	/// 25 × 1024 × 1024 = 26,214,400 bytes, computed as a long.
	/// </summary>
	public const long TooLarge = 25L * 1024 * 1024;
}
