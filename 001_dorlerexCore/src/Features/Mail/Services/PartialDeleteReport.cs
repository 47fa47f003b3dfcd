/*
 * Builds the German notice shown when a folder deletion stopped partway because a folder was
 * rebuilt on the server.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// What a half-finished deletion reports about itself.
/// </summary>
public static class PartialDeleteReport
{
	/// <summary>
	/// The message that goes under a deletion which stopped short of the folder it
	/// wanted gone because a folder was rebuilt on the server.
	/// </summary>
	/// <param name="destroyed">
	/// Messages that were destroyed before the deletion stopped.
	/// </param>
	public static string For(int destroyed)
	{
		// Zero or a negative count both give the "nothing deleted" text.
		return destroyed > 0
			? $"{CountText(destroyed)} gelöscht, dann abgebrochen: " +
				"ein weiterer Ordner wurde auf dem Server neu aufgebaut. Das Gelöschte ist endgültig fort."
			: "Der Ordner wurde auf dem Server neu aufgebaut. Es wurde nichts gelöscht.";
	}

	/// <summary>
	/// Only exactly 1 takes the singular noun.
	/// </summary>
	private static string CountText(int destroyed) => destroyed == 1
		? "1 Nachricht endgültig"
		: $"{destroyed} Nachrichten endgültig";
}
