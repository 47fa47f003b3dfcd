/*
 * Decides whether a displayed folder may be changed, whether a proposed name is allowed next to
 * its siblings, and which account and parent a new folder goes into. It also supplies the German
 * sentences for those refusals and for folder write outcomes. MayChange and MayBeCalled each
 * return a FolderWriteRefusal, and Says turns it into text. Says must get the same separator used
 * for the naming check so that the Separator sentence can quote that character.
 */
using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The outcome of a folder write: its status and the sentence it is said with.
/// </summary>
/// <param name="Status">How the write went.</param>
/// <param name="Text">The sentence shown for it.</param>
public sealed record FolderWriteOutcome(FolderWriteStatus Status, string Text);

/// What the machine may do with a folder that the picks already hold.
public static class FolderWriteRule
{
	/// <summary>
	/// The refusal for changing a displayed folder: folders with a special role may not be
	/// changed at all, and All Mail is not a folder in its own right. None when it is allowed.
	/// </summary>
	public static FolderWriteRefusal MayChange(MailFolderRole role, bool isAllMail) =>
		role != MailFolderRole.Folder || isAllMail ? FolderWriteRefusal.SpecialUse : FolderWriteRefusal.None;

	/// <summary>
	/// The refusal for naming a folder, against the names already taken where the folder is to live:
	/// nothing, a hierarchy separator, and an existing sibling of the same name.
	/// </summary>
	public static FolderWriteRefusal MayBeCalled(string? name, char? separator,
		IEnumerable<string> siblings)
	{
		// A null sibling list throws before the name is looked at, so even an empty name with null
		// siblings throws instead of returning Empty.
		ArgumentNullException.ThrowIfNull(siblings);
		// The trimmed form is used only for the checks and is not returned. A name of only spaces
		// counts as empty, and " Work " is compared as "Work".
		var trimmed = name?.Trim();
		if (string.IsNullOrEmpty(trimmed))
			return FolderWriteRefusal.Empty;
		// The checks run in the order Empty, Separator, Taken, so a name that holds the separator
		// and is also taken reports Separator. With a null separator this check never refuses,
		// while separator '/' refuses "a/b".
		if (separator is { } sep && trimmed.Contains(sep))
			return FolderWriteRefusal.Separator;
		// The comparison is ordinal and ignores case, so "archive" is taken when a sibling is
		// "Archive". Siblings are not trimmed, so a stored " Archive" does not match "Archive".
		return siblings.Any(other =>
			string.Equals(other, trimmed, StringComparison.OrdinalIgnoreCase))
			? FolderWriteRefusal.Taken
			: FolderWriteRefusal.None;
	}

	/// <summary>
	/// The account a folder is created in and the folder it sits below, from the named folder when
	/// there is one, else from the folders already shown. Null when no folder is named and the
	/// folders shown do not belong to exactly one account.
	/// </summary>
	public static (int AccountId, MailFolderInfo? Parent)? PlaceOf(MailFolderInfo? named,
		IEnumerable<MailFolderInfo> stored)
	{
		// The stored folders are checked for null even when a named folder makes them unnecessary.
		ArgumentNullException.ThrowIfNull(stored);
		// A named folder gives its account and is the parent the new folder sits below.
		if (named is not null)
			return (named.AccountId, named);

		// Take(2) stops enumerating once a second distinct account appears, which is enough to
		// tell exactly one account from several.
		var accounts = stored.Select(folder => folder.AccountId).Distinct().Take(2).ToList();
		// No stored folders gives a count of 0 and so null, the same as folders from two or more
		// accounts.
		return accounts.Count is 1 ? (accounts[0], null) : null;
	}

	/// <summary>
	/// The sentence a folder refusal is said in; empty for none.
	/// </summary>
	public static string Says(FolderWriteRefusal refusal, char? separator) => refusal switch
	{
		FolderWriteRefusal.SpecialUse =>
			"Dieser Ordner gehört zum Konto und lässt sich nicht umbenennen oder löschen.",
		FolderWriteRefusal.Empty => "Bitte einen Namen eingeben.",
		FolderWriteRefusal.Separator =>
			$"Ein Ordnername darf kein '{separator}' enthalten. Für einen Unterordner den " +
			"übergeordneten Ordner auswählen.",
		FolderWriteRefusal.Taken => "Ein Ordner mit diesem Namen ist dort schon vorhanden.",
		_ => "",
	};
}

/// <summary>
/// What the triggers say back about a folder write: Create, Rename, Move, Remove.
/// Single seam — the presses speak these words.
/// </summary>
public static class FolderWriteWords
{
	/// <summary>
	/// The said for a write with no folder selected.
	/// </summary>
	public const string NoFolder = "Kein Ordner ausgewählt.";
	/// <summary>
	/// These fixed texts carry no folder name, unlike the formatted methods further down.
	/// </summary>
	public const string UnknownFolder = "Dieser Ordner ist nicht bekannt.";
	public const string NoAccount =
		"Kein Konto ausgewählt: bitte den übergeordneten Ordner angeben.";
	public const string NeverListed = "Die Ordner dieses Kontos wurden noch nicht geladen.";
	public const string MayNotMove = "Dieser Ordner gehört zum Konto und lässt sich nicht verschieben.";
	public const string NotADestination = "In diesen Ordner lässt sich kein Ordner verschieben.";
	public const string NoSubfolders = "In diesem Konto lassen sich keine Unterordner anlegen.";
	public const string CreateFailed = "Anlegen fehlgeschlagen";
	public const string RenameFailed = "Umbenennen fehlgeschlagen";
	public const string MoveFailed = "Verschieben fehlgeschlagen";
	public const string RemoveFailed = "Löschen fehlgeschlagen";
	/// <summary>
	/// These three refusals cover moves across accounts, onto the folder itself, and into one of
	/// its own descendants.
	/// </summary>
	public const string OtherAccount = "Ein Ordner lässt sich nur innerhalb seines Kontos verschieben.";
	public const string IntoItself = "Ein Ordner lässt sich nicht in sich selbst verschieben.";
	public const string IntoItsOwn = "Ein Ordner lässt sich nicht in einen seiner Unterordner verschieben.";
	public const string AlreadyThere = "Der Ordner liegt schon dort.";

	/// <summary>
	/// The confirmation dialog's Remove button.
	/// </summary>
	public const string RemoveLabel = "Löschen";

	/// <summary>
	/// The confirmation dialog's Cancel button.
	/// </summary>
	public const string CancelLabel = "Abbrechen";

	/// <summary>
	/// The said for a created folder, its name in quotes.
	/// </summary>
	public static string Created(string name) => $"Ordner \"{name}\" angelegt.";

	/// <summary>The said for a renamed folder.</summary>
	public static string Renamed(string name) => $"Ordner in \"{name}\" umbenannt.";

	/// <summary>The said for a moved folder, into its new folder.</summary>
	public static string Moved(string name, string into) => $"Ordner \"{name}\" nach \"{into}\" verschoben.";

	/// <summary>The said for a folder moved to the top.</summary>
	public static string MovedUp(string name) => $"Ordner \"{name}\" nach oben verschoben.";

	/// <summary>The said for a removed folder.</summary>
	public static string Removed(string name) => $"Ordner \"{name}\" gelöscht.";

	/// <summary>The question a removal of a folder is asked with.</summary>
	public static string RemoveTitle(string name) => $"Ordner \"{name}\" löschen?";
}
