/*
 * Gives forwarded messages distinct .eml file names built from their subjects. For walks the
 * subjects in order: a blank one becomes Unnamed, dots turn into underscores, and
 * AttachmentFileName.Safe shapes the stem. Unique then adds a number whenever the name is already
 * in one case-insensitive set that is shared across the whole call.
 */
using dorlerex.Core.Common.Files;
using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// A forwarded message, carried out as its source bytes.
/// </summary>
/// <param name="Subject">The message's subject.</param>
/// <param name="Raw">The message's source bytes.</param>
public sealed record ForwardedMessage(string Subject, byte[] Raw);

/// <summary>
/// The file names forwarded messages are carried out under: the safe subject stem, or a fallback
/// for a blank subject, numbered where names collide regardless of case.
/// </summary>
public static class ForwardedMessageNames
{
	/// <summary>
	/// The file stem of a message whose subject is blank.
	/// </summary>
	public const string Unnamed = "Nachricht";

	/// <summary>
	/// The file extension of a carried-out message.
	/// </summary>
	public const string Extension = ".eml";

	/// <summary>
	/// The distinct, safe file name of each of the given subjects, in order: names that would
	/// collide get &quot;subject.eml&quot;, &quot;subject (2).eml&quot;, &quot;subject (3).eml&quot;, ….
	/// </summary>
	/// <param name="subjects">The messages' subjects, in carry order (blank ones are unnamed).</param>
	/// <returns>The file names, one per subject in the same order.</returns>
	public static IReadOnlyList<string> For(IReadOnlyList<string> subjects)
	{
		ArgumentNullException.ThrowIfNull(subjects);
		var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var names = new List<string>(subjects.Count);
		foreach (var subject in subjects)
		{
			// Replacing dots before Safe runs leaves the stem without dots of its own, so a
			// subject "v1.2" gives the stem "v1_2".
			var stem = (string.IsNullOrWhiteSpace(subject) ? Unnamed : subject).Replace('.', '_');
			names.Add(Unique(AttachmentFileName.Safe(stem), taken));
		}
		return names;
	}

	/// <summary>
	/// The stem with the extension, numbered from 2 on until it is free; the name is added to the
	/// taken set.
	/// </summary>
	private static string Unique(string stem, HashSet<string> taken)
	{
		var name = stem + Extension;
		var suffix = 2;
		// Traced with the subjects "Hi", "hi", "HI": the names are "Hi.eml", "hi (2).eml" and "HI
		// (3).eml", because "HI (2).eml" matches "hi (2).eml" when case is ignored.
		while (!taken.Add(name))
		{
			name = $"{stem} ({suffix}){Extension}";
			suffix++;
		}
		return name;
	}
}
