/*
 * Fixed German caption strings, one per account operation: listing, adding Google or IMAP
 * accounts, testing, reading and saving account data, removal and signing in again.
 */
namespace dorlerex.Core.Features.Accounts.Services;

/// <summary>
/// The captions shown when an account step fails without naming what went wrong.
/// The caption names the step that failed, never an account.
/// </summary>
public static class AccountActionWords
{
	public const string List = "Die Konten konnten nicht gelesen werden";
	public const string AddGoogle = "Google-Konto konnte nicht hinzugefügt werden";
	public const string AddImap = "Konto konnte nicht hinzugefügt werden";
	public const string Test = "Die Verbindung konnte nicht geprüft werden";
	public const string Settings = "Die Kontodaten konnten nicht gelesen werden";
	public const string NewSignature = "Die Vorgaben für ein neues Konto konnten nicht gelesen werden";
	public const string Update = "Konto konnte nicht gespeichert werden";
	public const string Remove = "Konto konnte nicht entfernt werden";
	public const string Reauth = "Die erneute Anmeldung ist fehlgeschlagen";
	/// <summary>
	/// The last three concern the Google client credentials file: checking it, taking it over and
	/// removing it.
	/// </summary>
	public const string CheckClientFile = "Die Google-Zugangsdaten konnten nicht geprüft werden";
	public const string TakeClientFile = "Die Datei konnte nicht übernommen werden";
	public const string RemoveClientFile = "Die Google-Zugangsdaten konnten nicht entfernt werden";
}
