namespace dorlerex.Core.Common.Mail;

/// <summary>
/// The line that opens a signature block.
/// </summary>
public static class SignatureText
{
	/// <summary>RFC 3676's signature separator: two dashes and a space, nothing after it.</summary>
	public const string Delimiter = "-- ";
}
