/*
 * Holds the fixed German phrases shown to the writer about attachments: parts that could not be
 * found or fetched, files that were refused, and what the last edit of the list did. The builders
 * put the file name in front of a fixed predicate. Refusals takes precedence in Said. For example,
 * no refusals and three added files gives "3 Anhänge hinzugefügt.", and no refusals with nothing
 * added gives no text at all.
 */
namespace dorlerex.Core.Common.Files;

/// <summary>
/// The sayings shown about attachments: parts that are gone or could not be fetched, files that were
/// refused, and what the last edit of a message's attachment list did.
/// </summary>
public static class AttachmentWords
{
  /// <summary>
  /// Shown for a part that can no longer be found.
  /// </summary>
  public const string Gone = "Ein Anhang ist nicht mehr zu finden";
  /// <summary>
  /// Shown for a part whose fetch failed.
  /// </summary>
  public const string Unfetched = "Ein Anhang ließ sich nicht abrufen";

  /// <summary>What occurs where even the message itself could not be fetched again.</summary>
  public const string MessageUnfetched = "Eine Nachricht ließ sich nicht abrufen";

  /// <summary>
  /// The name is used as given, with no quoting or shortening.
  /// </summary>
  public static string TooLarge(string name) => name + " ist zu groß";
  /// <summary>
  /// Used for a file that no longer fits with the message.
  /// </summary>
  public static string NoLongerFits(string name) => name + " passt nicht mehr dazu";
  /// <summary>
  /// Used for a file whose bytes could not be read.
  /// </summary>
  public static string Unreadable(string name) => name + " lässt sich nicht lesen";

  /// <summary>What happened when a part could not be written out where the writer wanted it.</summary>
  public static string NotExported(string name) => name + " ließ sich nicht exportieren";

  /// <summary>The sentence listing what was refused, or none where nothing was turned away.</summary>
  public static string? Refusals(IReadOnlyList<string> refused) =>
    refused.Count == 0 ? null : string.Join(", ", refused) + ".";

  /// <summary>The writer's words for what the last edit of a message's list did.</summary>
  public static string? Said(IReadOnlyList<string> refused, int added) =>
    Refusals(refused) ?? (added == 0 ? null : added == 1 ? "Anhang hinzugefügt." : $"{added} Anhänge hinzugefügt.");
}

/// <param name="Name">The name it had when the writer picked it.</param>
/// <param name="MediaType">The media type of the picked file.</param>
/// <param name="Bytes">What it is.</param>
public sealed record PickedFile(string Name, string MediaType, byte[] Bytes);
